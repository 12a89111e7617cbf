using Microsoft.Win32;


namespace Quaneren.Plotting
{
	/// <summary>
	/// Provides run-time information about registered plotters.
	/// </summary>
	class PlotterHost
	{

		Plotter _plotter;

		/// <summary>
		/// Stores the plotter as given; null is not rejected here.
		/// </summary>
		public PlotterHost(Plotter plotter)
		{
			_plotter = plotter;
		}
	}
}
