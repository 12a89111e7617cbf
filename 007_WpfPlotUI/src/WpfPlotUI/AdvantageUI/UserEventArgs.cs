/*
 * Carries a message and a data string, each set only by the constructor.
 */
using System;

namespace WpfPlotUI.AdvantageUI
{
	public class UserEventArgs : EventArgs
	{
		public string Message { get; private set; }
		public string Data { get; private set; }
		public UserEventArgs(string message, string data)
		{
			this.Message = message;
			this.Data = data;
		}
	}
}
