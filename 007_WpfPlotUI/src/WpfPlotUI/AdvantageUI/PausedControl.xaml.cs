/*
 * After InitializeComponent creates the buttons, maps "resume" and "cancel" to them, then calls
 * HandleStandardItems.
 */
using System.Collections.Generic;
using System.Windows;

namespace WpfPlotUI.AdvantageUI
{
	public partial class PausedControl : AdvantageControl
	{
		public PausedControl()
		{
			InitializeComponent();
			ItemMap = new Dictionary<string, UIElement>()
			{
				{ "resume", _resumeButton },
				{ "cancel", _cancelButton },
			};
			HandleStandardItems();
		}
	}
}
