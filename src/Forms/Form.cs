/*
 * Base view for the forms: each one starts fully transparent and fills its parent, with empty
 * virtual Show, ProcessNotification and ContextMenuClicked hooks for subclasses to override.
 */
using System;
using EvsaLio.Datatier.Notifications;
using Xamarin.Forms;

namespace EvsaLio.Forms
{
	public abstract class Form : ContentView
	{
		public readonly bool HeaderVisible = true;

		public EventHandler Hide;

		public Form()
		{
			Opacity = 0;
			BackgroundColor = Color.Transparent;

			this.FillAndExpand();
		}

		public virtual async System.Threading.Tasks.Task ProcessNotification(Notification notification)
		{
		}

		public virtual async System.Threading.Tasks.Task Show(object data = null)
		{
		}

		public virtual async System.Threading.Tasks.Task ContextMenuClicked()
		{
		}
	}
}
