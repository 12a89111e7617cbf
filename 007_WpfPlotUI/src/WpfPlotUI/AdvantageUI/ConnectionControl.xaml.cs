/*
 * Fills ItemMap, naming the connect button "connect", before calling HandleStandardItems.
 */
using System.Collections.Generic;
using System.Windows;

namespace WpfPlotUI.AdvantageUI
{
	public partial class ConnectionControl : AdvantageControl
	{
		public ConnectionControl()
		{
			InitializeComponent();
			ItemMap = new Dictionary<string, UIElement>()
			{
				{ "connect", _connectButton },
			};
			HandleStandardItems();
		}
	}
}
