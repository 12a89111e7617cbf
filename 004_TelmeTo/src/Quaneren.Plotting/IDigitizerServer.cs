/*
 * COM-visible contract for starting the digitizer and setting its tool, plot type and prompt.
 */
using System.Runtime.InteropServices;

namespace Quaneren.Plotting
{
	[ComVisible(true)]
    public interface IDigitizerServer
    {
        void Start();

        void SetTool(string toolName);
        void SetPlotType(int plotType);
        void SetPrompt(string prompt);
    }
}
