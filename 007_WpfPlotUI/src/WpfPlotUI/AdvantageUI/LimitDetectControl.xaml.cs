/*
 * Maps the message ids "cancel" and "limitaxis" to this control's elements, then runs the base
 * class's standard item handling.
 */
using System.Collections.Generic;
using System.Windows;

namespace WpfPlotUI.AdvantageUI
{
	public partial class LimitDetectControl : AdvantageControl
	{
		public LimitDetectControl()
		{
			InitializeComponent();
			ItemMap = new Dictionary<string, UIElement>()
			{
				{ "cancel", _cancelButton },
				{ "limitaxis", _limit },
			};
			HandleStandardItems();
		}
	}
}
