/*
 * Exposes a digitizer to COM clients as events plus setters for tool, plot type and prompt. When
 * the plotter loads, named hooks are registered with Plotter, so annotations in the state machine
 * call the On* methods here. Those methods raise the .NET events that ComSourceInterfaces surfaces
 * to COM through IDigitizerEvents. The setters travel the other way, as UI events matched against
 * the plotter's UI message table.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Quaneren.Plotting
{
    /*--- Nouns on COM Interface --- 
    Tool
    PlotType
    Prompt
     */

    [ComVisible(true)]
    public delegate void EnterPointDelegate(double x, double y);

    /// <summary>
    /// COM event source: ComSourceInterfaces on DigitizerServer ties these members to the class's
    /// events of the same names.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IDigitizerEvents
    {
        void EnterPoint(double x, double y);
        void Exit();
        void NextTool();
        void PreviousTool();
        void PlotType(int plotType);
    }

    [ComSourceInterfaces(typeof(IDigitizerEvents))]
    [ComVisible(true)]
    public class DigitizerServer : CommonServer, IDigitizerServer
    {
        protected override bool ShowWindow { get { return false; } }

        public DigitizerServer()
            : base(@"M8")
        {
        }

        protected override void LoadPlotter(string name)
        {
            // The base load runs first because every hook below is registered on Plotter.
            base.LoadPlotter(name);
            // Because the digitzing prompt must be display within a message to
            // a macro (the EnterPoint command) the DigitzerLogic code has been
            // written to wait for a prompt and then respond on the next cycle
            // from the digitizer with the x/y position to enter the information
            // on a second command.
            Plotter.AddEventMagic("EnterPoint", () => { OnEnterPoint(Plotter.X, Plotter.Y); return true; });
            // When a state carrying the "SendStatus" annotation is entered, "run-digitize" is
            // routed through the UI message table with empty data.
            Plotter.AddStateMagic("SendStatus", () => Plotter.UIEvent("run-digitize", ""));
            Plotter.AddStateMagic("Digitizing", () => OnDigitizing(EventArgs.Empty));
            // Event hooks return true, so the remaining items of the same annotation keep running.
            Plotter.AddEventMagic("Exit", () => { OnExit(); return true; });
            Plotter.AddEventMagic("NextTool", () => { OnNextTool(); return true; });
            Plotter.AddEventMagic("PreviousTool", () => { OnPreviousTool(); return true; });
            // Registers hooks PlotType0 to PlotType9.
            for (int i = 0; i < 10; i++)
            {
                // Copied into a loop-local so each closure keeps its own value instead of sharing
                // the loop counter.
                int plotType = i;
                Plotter.AddEventMagic("PlotType" + plotType, () => { OnPlotType(plotType); return true; });
            }
        }

        #region IDigitizerServer Members

        public void SetTool(string toolName)
        {
            // UIEvent drops ids that match no UI rule, so an unknown name has no effect.
            Plotter.UIEvent("SetTool", toolName);
        }

        public void SetPlotType(int plotType)
        {
            // The number travels as text and becomes the last argument of the matched event.
            Plotter.UIEvent("SetPlotType", plotType.ToString());
        }

        public void SetPrompt(string prompt)
        {
            Plotter.UIEvent("SetPrompt", prompt);
        }

        #endregion

        #region IDigitizerEvents Members

        public event Action Exit;
        protected virtual void OnExit()
        {
            // Copying to a local means a handler removed between the check and the call cannot
            // cause a null call.
            var h = Exit;
            if (h != null)
                h();
        }

        public event Action NextTool;
        protected virtual void OnNextTool()
        {
            var h = NextTool;
            if (h != null)
                h();
        }

        public event Action PreviousTool;
        protected virtual void OnPreviousTool()
        {
            var h = PreviousTool;
            if (h != null)
                h();
        }

        public event Action<int> PlotType;
        protected virtual void OnPlotType(int plotType)
        {
            var h = PlotType;
            if (h != null)
                h(plotType);
        }

        /// <summary>
        /// Its coordinates come from Plotter.X and Plotter.Y when the hook runs, which are the
        /// values from the last XY event.
        /// </summary>
        public event EnterPointDelegate EnterPoint;
        protected virtual void OnEnterPoint(double x, double y)
        {
            var h = EnterPoint;
            if (h != null)
                h(x, y);
        }

        /// <summary>
        /// Raised with this server as sender when a state annotated "Digitizing" is entered.
        /// </summary>
        public event EventHandler Digitizing;
        protected virtual void OnDigitizing(EventArgs e)
        {
            var h = Digitizing;
            if (h != null)
                h(this, e);
        }

        #endregion
    }
}
