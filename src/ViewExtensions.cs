/*
 * Animates a visual element's background color from its current value to a target color and
 * exposes completion as a task.
 */
using System;
using System.Threading.Tasks;
using EvsaLio.Components;
using Xamarin.Forms;

namespace EvsaLio
{
    public static class ViewExtensions
    {
        public static Task FadeBackgroundColorTo(this VisualElement view, Color targetColor, uint length = 250, Easing easing = null)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            if (easing == null)
            {
                easing = Easing.Linear;
            }

            // Captured once so each frame blends from the original color; with R going from 0 to
            // 1, d = 0.5 sets R to 0.5.
            var startingColor = view.BackgroundColor;

            var tcs = new TaskCompletionSource<bool>();
            // Each channel is blended linearly by d, updated every 16 ms over length ms, and the
            // finished callback's bool becomes the task result.
            view.Animate("FadeToColor", d => view.BackgroundColor = Color.FromRgba(startingColor.R + (d * (targetColor.R - startingColor.R)),
                                                                                  startingColor.G + (d * (targetColor.G - startingColor.G)),
                                                                                  startingColor.B + (d * (targetColor.B - startingColor.B)),
                                                                                  startingColor.A + (d * (targetColor.A - startingColor.A))),
                16, length, easing, (f, a) => tcs.SetResult(a));

            return tcs.Task;
        }
    }
}
