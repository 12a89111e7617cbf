using System;

namespace Quaneren.Plotting.Extensions
{
    /// <summary>
    /// Provides string extension methods used by the plotter.
    /// </summary>
    static class PlotterExtensions
	{
        /// <summary>
		/// Removes a suffix from a string.
        /// </summary>
        /// <param name="s">The string of interest</param>
        /// <param name="suffix">The suffix to remove.</param>
        /// <returns>The string with the given suffix removed or the original string if it contains no such suffix.</returns>
        public static string RemoveSuffix(this string s, string suffix)
        {
            // Removes one trailing occurrence only: "a.plt.plt" with ".plt" gives "a.plt". An
            // empty suffix returns s whole, since Length - 0 keeps every character.
            return s.EndsWith(suffix) ? s.Substring(0, s.Length - suffix.Length) : s;
        }
    }
}
