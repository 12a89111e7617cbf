/*
 * Carries an id and data string pair, set at construction and read-only afterwards.
 */
using System;

namespace WpfPlotUI
{
	public class WpfUserEventArgs : EventArgs
	{
		public string ID { get; private set; }
		public string Data { get; private set; }
		public WpfUserEventArgs(string id, string data)
		{
			this.ID = id;
			this.Data = data;
		}
	}
}
