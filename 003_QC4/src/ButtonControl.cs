/*
 * Holds one control shown on the main form together with its display order, a GUID string and the
 * Button that made it.
 */
namespace QC4
{
    using System.Windows.Forms;

    public class ButtonControl
    {
        public Control ControlObject { get; set; }
        public int DisplayOrder { get; set; }
        public string ButtonGUID { get; set; }
        public Button ButtonOject { get; set; }
    }
}
