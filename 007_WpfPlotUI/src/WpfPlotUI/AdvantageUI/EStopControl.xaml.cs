/*
 * Builds an emergency-stop panel on AdvantageControl, mapping four XAML elements to ids that the
 * host addresses through SetData and EnableItem.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace WpfPlotUI.AdvantageUI
{
	/// <summary>
	/// Interaction logic for EStopControl.xaml
	/// </summary>
	public partial class EStopControl : AdvantageControl
	{
		public EStopControl()
		{
			InitializeComponent();
			ItemMap = new Dictionary<string, UIElement>
			{
				{ "cancel", _cancelButton },
				{ "motorstatus", _motorStatus },
				{ "limitstatus", _limitStatus },
				{ "estopstatus", _estopSwitch }
			};
			// Must come after the ItemMap assignment, which it reads.
			HandleStandardItems();
		}
	}
}
