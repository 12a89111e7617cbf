using System.Collections.Generic;
using System.Windows;
using Path = System.Windows.Shapes.Path;

namespace PlotterDigitizer
{
	/// <summary>
	/// A drawing tool: its name, the prompt for each point and the path that its points make.
	/// </summary>
	public interface ITool
	{
		string Name { get; }
		string Prompt(int n);
		Path Build(IEnumerable<Point> points);
	}
}
