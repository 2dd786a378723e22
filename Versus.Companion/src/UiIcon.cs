/*
 * Declares a height-for-width measuring contract and the fixed set of icon names.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Versus.Companion {
	interface IUiBlock
	{
		int MeasureHeight (int width);
	}

	enum UiIcon
	{
		None, Dashboard, Roblox, Aim, Overlay, Logs, Lab, Grid,
		Play, Refresh, Export, Download, Folder, Link, Stop, Copy,
		Chevron, Check, Info, Close, Timeline, Settings, Warning
	}
}
