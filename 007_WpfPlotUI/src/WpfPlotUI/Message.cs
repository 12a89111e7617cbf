namespace WpfPlotUI
{
	/// <summary>
	/// One message to the plot window: the id of its target and its value.
	/// </summary>
	public class Message
	{
		public string ID { get; private set; }
		public string Value { get; private set; }
		public Message(string id, string value)
		{
			this.ID = id;
			this.Value = value;
		}
		public override string ToString()
		{
			return ID + " = " + Value;
		}
	}
}
