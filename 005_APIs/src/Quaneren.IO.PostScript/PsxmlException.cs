/*
 * Exception hierarchy for the interpreter: PsxmlException is the general error, PsxmlPSException
 * adds a Name, and PsxmlStopException is what the stop operator throws. Because it derives from
 * PsxmlException, the stopped operator's catch intercepts it and pushes true.
 */
using System;

namespace Quaneren.IO.PostScript
{
	public class PsxmlException : System.Exception
	{
		public PsxmlException(string str) : base(str){}
        public PsxmlException(string str, Exception InnerEx) : base(str, InnerEx){}
    }

    public class PsxmlPSException : PsxmlException
    {
        string _strName;

        public PsxmlPSException(string str, string name) 
            : base(str)
        {
            Name = name;
        }

        public PsxmlPSException(string str, string name, Exception InnerEx) 
            : base(str, InnerEx)
        {
            Name = name;
        }

        public string Name
        {
            get
            {
                return _strName;
            }
            set
            {
                _strName = value;
            }
        }
    }

    class PsxmlStopException : PsxmlPSException
    {
        public PsxmlStopException() : base("stop hit", "stop exception") { }
    }
}
