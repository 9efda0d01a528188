using System;
using System.Windows.Forms;

namespace GrooveMetronom {
    public partial class MainForm {
        // window resized by the user (drag or snap): the zoom follows the new width
        private void ZoomToWidth(object s, EventArgs e) => ApplyZoom(ClientSize.Width / (float)baseClient.Width);
    }
}
