using System;
using System.Windows.Forms;

namespace GrooveMetronom {
	// Combo box that raises PopupRequested for clicks on the dropdown arrow and for F4 / Alt+Down.
	internal class ExCombo : ComboBox {
		public event Action PopupRequested;
		protected override void WndProc(ref Message m) {
			// These are WM_LBUTTONDOWN and WM_LBUTTONDBLCLK. x is the signed low word of lParam.
			if (m.Msg == 0x0201 || m.Msg == 0x0203) { // left mouse down / double click
				if (PopupRequested != null) {
					int x = (short)((long)m.LParam & 0xFFFF);
					int btn = SystemInformation.VerticalScrollBarWidth + 4;
					// Returning skips the native handler, so focus is set here.
					if (x >= Width - btn) { Focus(); PopupRequested(); return; }
				}
			}
			base.WndProc(ref m);
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			// Returning true consumes the key.
			if (PopupRequested != null && (keyData == Keys.F4 || keyData == (Keys.Alt | Keys.Down))) {
			    PopupRequested();
			    return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
	}
}
