/*
 * Per-connection record handed to the I/O hooks. It ties the connection to its owning system,
 * offers a free slot for caller-defined data and collects error text.
 */
using System;

using ComLib;

namespace ComLib
{
    public class GeneralIOData
    {

        public object SpecificData;
        
        public string Error
        {
            get;
            private set;
        } = String.Empty;

        public GeneralIOData(IGeneralSystem GeneralSystemIn)
        {
            GeneralSystem = GeneralSystemIn;
        }

        public void AddError(String ErrorIn)
        {
            if (Error != string.Empty)
            {
                // Messages are joined by line breaks, with none before the first: adding "a" and
                // then "b" gives "a", a newline, then "b". The Exception overload adds only the
                // exception's Message.
                Error += Environment.NewLine;
            }

            Error += ErrorIn;

            return;
        }

        public void AddError(Exception ExceptionIn)
        {

            AddError(ExceptionIn.Message);

            return;
        }

        public IGeneralSystem GeneralSystem
        {
            get;
            private set;
        }

    }
}
