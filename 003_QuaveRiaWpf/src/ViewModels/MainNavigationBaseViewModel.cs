/*
 * Requires each navigable screen view model to implement Activate and Leave.
 */
namespace QuaveRia.Wpf.ViewModels
{
    public abstract class MainNavigationBaseViewModel
    {
        public abstract void Activate();

        public abstract void Leave();
    }
}
