namespace CYMEVIA.Diagnostics.ViewModel
{
    /// <summary>
    /// One choice of the "Skip log files older than" list.
    /// </summary>
    internal class ComboBoxDaysItem
    {
        public ComboBoxDaysItem(int days, string caption)
        {
            Days = days;
            Caption = caption;
        }

        public int Days { get; private set; }

        public string Caption { get; private set; }

        public override string ToString()
        {
            return Caption;
        }
    }
}
