/*
 * Names the two ends of something, Start or End.
 */
namespace EvsaLio.Datatier.Maindefs
{
    public enum Side
    {
        /// <summary>
        /// With no explicit values, Start is 0 and End is 1, and default(Side) is Start.
        /// </summary>
        Start,
        End,
    }
}
