/*
 * Maps the ids "cancel", "oobaxis" and "oobrange" to this control's elements, then runs the base
 * class's standard item handling.
 */
using System.Collections.Generic;
using System.Windows;

namespace WpfPlotUI.AdvantageUI
{
	public partial class OutOfBoundsControl : AdvantageControl
	{
		public OutOfBoundsControl()
		{
			InitializeComponent();
			ItemMap = new Dictionary<string, UIElement>()
			{
				{ "cancel", _cancelButton },
				{ "oobaxis", _axis },
				{ "oobrange", _range },
			};
			HandleStandardItems();
		}
	}
}
