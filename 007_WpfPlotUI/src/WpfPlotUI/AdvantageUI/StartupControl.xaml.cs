/*
 * After InitializeComponent creates the buttons, maps "home" and "cancel" to them, then calls
 * HandleStandardItems.
 */
using System.Collections.Generic;
using System.Windows;

namespace WpfPlotUI.AdvantageUI
{
	public partial class StartupControl : AdvantageControl
	{
		public StartupControl()
		{
			InitializeComponent();
			ItemMap = new Dictionary<string, UIElement>()
			{
				{ "home", _homeButton },
				{ "cancel", _cancelButton },
			};
			HandleStandardItems();
		}
	}
}
