namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// Each view of the coach vibrations window implements Activate; fromPopup defaults to false.
    /// </summary>
    public abstract class CoachVibrationsBaseViewModel
    {
        public abstract void Activate(bool fromPopup = false);
    }
}
