/*
 * The contract that Styles.RefreshStyles calls on each registered view with the current theme.
 */
namespace EvsaLio.Interfaces
{
    public interface IStyleable
    {
        void RefreshStyles(Styles.Theme theme);
    }
}
