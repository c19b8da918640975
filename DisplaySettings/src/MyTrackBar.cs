using System.Windows.Forms;

namespace DisplaySettings
{
    /// <summary>
    /// The track bar of the form: MaxValue is the top of the range, and MyEnable/MyDisenable lock
    /// or unlock the bar for the modes that do not allow editing.
    /// </summary>
    public class MyTrackBar : TrackBar
    {
        public int MaxValue
        {
            get { return Maximum; }
            set { Maximum = value; }
        }

        public void MyEnable()
        {
            Enabled = true;
        }

        public void MyDisenable()
        {
            Enabled = false;
        }
    }
}
