/*
 * Drives the M8 plotter end to end, feeding UI events and device lines through a fresh
 * LoopbackPlotter in each test and checking the UI updates, device commands and magic calls that
 * follow. The tests share one fixed device address, which is why the collection keeps them from
 * running at the same time. Expect takes items off a queue and drops the ones before its match, so
 * each later Expect sees only what came after. Sync is used wherever a device line must be handled
 * before the next step.
 */
using System;
using Xunit;

namespace Quaneren.Tests.M8
{
	/// <summary>
	/// The M8 plotter as CommonServer, PlotterServer and DigitizerServer join it, loaded from the
	/// real resources and talking to a device on loopback.
	/// </summary>
	[Collection(LoopbackPlotter.Collection)]
	public class PlotterTests
	{
		[Fact]
		public void RunConnectedSetsTheConnectionAndSwitchesTheFromUIItems()
		{
			using (var p = new LoopbackPlotter())
			{
				p.Plotter.UILoaded();
				p.Expect("enable-connect False");
				p.Plotter.UIEvent("run-Connected", "Connected to M8 at 127.0.4.7");
				p.Expect("set-connection Connected.");
				Assert.Equal("ID", p.Command());
				// run-Connected sends ID to the device and then runs the StartTimeout state magic.
				p.Expect(p.Magic, "StartTimeout");

				p.Send("READY M8");
				p.Expect(p.Magic, "CancelTimeout");
				// READY cancels the timeout and enables start, home and close, while connect must
				// stay disabled throughout.
				var before = p.Expect(p.UI, "enable-start True");
				p.Expect("enable-home True");
				p.Expect("enable-close True");
				Assert.DoesNotContain("enable-connect True", before);
			}
		}

		[Fact]
		public void ADeviceXYLineUpdatesThePositionAndALineTheRegexRefusesDoesNot()
		{
			using (var p = new LoopbackPlotter())
			{
				p.Send("POS 1,two");
				p.Send("POS 12.5,-3.25");
				var before = p.Expect(p.UI, "set-position 12.5,-3.25");
				// "1,two" fails the position regex, so it appears only as a message and does not
				// set the position. The later line does set it, and X and Y follow.
				Assert.Contains("add-message POS 1,two", before);
				Assert.DoesNotContain("set-position", before);
				Assert.Equal(12.5, p.Plotter.X);
				Assert.Equal(-3.25, p.Plotter.Y);
			}
		}

		[Fact]
		public void ACommandListReachesTheDeviceInOrderWhenItEnds()
		{
			using (var p = new LoopbackPlotter())
			{
				p.Plotter.BeginCommandList("plot");
				p.Plotter.CommandListItem("plot", "PA 1,2");
				p.Plotter.CommandListItem("plot", "PD");
				p.Plotter.EndCommandList("plot");
				// Nothing is sent until EndCommandList, and then the items arrive in the order
				// they were added.
				Assert.Equal("PA 1,2", p.Command());
				Assert.Equal("PD", p.Command());
				p.Expect("add-command PA 1,2");

				// Once the list has ended, adding to it throws.
				Assert.Throws<InvalidOperationException>(() => p.Plotter.CommandListItem("plot", "PU"));
			}
		}

		[Fact]
		public void AnEventAnnotationThatIsNoMagicIsSentToTheDevice()
		{
			using (var p = new LoopbackPlotter())
			{
				p.Handshake();
				p.Plotter.UIEvent("check-home", "True");
				// HM in the check-home annotation is no magic name, so it goes to the device as a
				// command.
				Assert.Equal("HM", p.Command());
				p.Expect("add-command HM");
			}
		}

		[Fact]
		public void AnEventMagicReturningFalseStopsTheEventSoTheTimeoutFails()
		{
			using (var p = new LoopbackPlotter())
			{
				// This CancelTimeout returns false, so READY's event stops before Ready. The later
				// run-timeout then re-enables connect, and start is never enabled.
				p.Plotter.AddEventMagic("CancelTimeout", () => false);
				p.Plotter.UIEvent("run-Connected", "");
				Assert.Equal("ID", p.Command());
				p.Send("READY M8");
				p.Sync();
				p.Plotter.UIEvent("run-timeout", "");
				var before = p.Expect(p.UI, "enable-connect True");
				Assert.DoesNotContain("enable-start True", before);
			}
		}

		[Fact]
		public void ABusyDeviceFailsTheConnection()
		{
			using (var p = new LoopbackPlotter())
			{
				p.Plotter.UIEvent("run-Connected", "");
				Assert.Equal("ID", p.Command());
				p.Send("BUSY M8");
				p.Expect("set-connection Failed.");
				p.Expect("enable-connect True");
			}
		}

		[Fact]
		public void StartAsksForPlotDataAgainOnNextAndCancelReturnsToReady()
		{
			using (var p = new LoopbackPlotter())
			{
				// The magic is added before Handshake so that every entry into the data request is
				// recorded, both on start and again on next.
				p.Plotter.AddStateMagic("DataRequest", () => p.Magic.Add("DataRequest"));
				p.Handshake();
				p.Plotter.UIEvent("click-start", "");
				p.Expect(p.Magic, "DataRequest");
				p.Expect("enable-start False");
				p.Plotter.UIEvent("click-next", "");
				p.Expect(p.Magic, "DataRequest");
				p.Plotter.UIEvent("click-cancel", "");
				p.Expect("enable-start True");
			}
		}

		[Fact]
		public void APromptDigitizesAndTheDeviceKeysRaiseTheDigitizerMagics()
		{
			using (var p = new LoopbackPlotter())
			{
				// as DigitizerServer.LoadPlotter joins them
				p.Plotter.AddEventMagic("EnterPoint", () => { p.Magic.Add("EnterPoint " + p.Plotter.X + "," + p.Plotter.Y); return true; });
				p.Plotter.AddStateMagic("SendStatus", () => p.Plotter.UIEvent("run-digitize", ""));
				p.Plotter.AddStateMagic("Digitizing", () => p.Magic.Add("Digitizing"));
				p.Plotter.AddEventMagic("PlotType3", () => { p.Magic.Add("PlotType3"); return true; });
				p.Plotter.AddEventMagic("Exit", () => { p.Magic.Add("Exit"); return true; });
				// the digitizer program prompts as soon as it hears Connected, before the device's READY
				p.Plotter.UIEvent("run-Connected", "");
				Assert.Equal("ID", p.Command());
				p.Plotter.UIEvent("SetPrompt", "Enter the first point");
				p.Send("KEY ENTER");
				// Sync makes sure this ENTER, which comes before READY, is handled first, and it
				// must not raise EnterPoint.
				p.Sync();
				p.Send("READY M8");
				Assert.DoesNotContain("EnterPoint", p.Expect(p.Magic, "Digitizing"));
				p.Send("KEY TYPE 3");
				p.Send("POS 3,4");
				p.Send("KEY ENTER");
				// The first Expect takes items up to PlotType3 and the second takes the items
				// after it. The point comes from the POS line sent before ENTER.
				var before = p.Expect(p.Magic, "PlotType3") + p.Expect(p.Magic, "EnterPoint 3,4");
				Assert.DoesNotContain("EnterPoint", before);

				p.Send("KEY EXIT");
				p.Expect(p.Magic, "Exit");
				p.Send("KEY ENTER");
				p.Sync();
				// After Exit, an ENTER raises no EnterPoint. Joining the BlockingCollection reads
				// the items that are left without taking them.
				Assert.DoesNotContain("EnterPoint", string.Join(",", p.Magic));
			}
		}

		[Fact]
		public void ClosingTheWindowInReadyExitsThePlotter()
		{
			using (var p = new LoopbackPlotter())
			{
				var exited = new System.Threading.ManualResetEventSlim();
				p.Plotter.Exit += (s, e) => exited.Set();
				p.Plotter.UIEvent("closed", "");
				// Closing before Ready does not exit. After Handshake the Exit event is raised
				// before UIEvent returns, so the check needs no wait.
				Assert.False(exited.IsSet);
				p.Handshake();
				p.Plotter.UIEvent("closed", "");
				Assert.True(exited.IsSet);
			}
		}
	}
}
