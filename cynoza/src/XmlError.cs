/*
 * Holds one validation message and the exception behind it. Each constructor stores exactly one
 * kind of exception. Line number and position come from the schema exception if one was given,
 * otherwise from the XML exception, otherwise 0. An error built from a general exception always
 * reports 0 for both.
 */
using System;
using System.Xml;
using System.Xml.Schema;

namespace _cynoza
{
    public class XmlError
    {
        private XmlSchemaException mSchemaException;

        private XmlException mXmlException;

        private Exception mException;

        private string mMessage = "";

        public string ErrorMessage
        {
            get
            {
                return mMessage;
            }
        }

        public int LineNumber
        {
            get
            {
                if (mSchemaException != null)
                {
                    return mSchemaException.LineNumber;
                }
                if (mXmlException == null)
                {
                    return 0;
                }
                // XmlException counts lines from 1, so 0 here reads as no position.
                return mXmlException.LineNumber;
            }
        }

        public int LinePosition
        {
            get
            {
                if (mSchemaException != null)
                {
                    return mSchemaException.LinePosition;
                }
                if (mXmlException == null)
                {
                    return 0;
                }
                return mXmlException.LinePosition;
            }
        }

        public XmlError(string pMessage, XmlException pException)
        {
            mMessage = pMessage;
            mXmlException = pException;
        }

        /// <summary>
        /// The overload is chosen by the argument's static type, so a caller holding an Exception
        /// must cast to reach it, as DoValidation does.
        /// </summary>
        public XmlError(string pMessage, XmlSchemaException pException)
        {
            mMessage = pMessage;
            mSchemaException = pException;
        }

        public XmlError(string pMessage, Exception pException)
        {
            mMessage = pMessage;
            mException = pException;
        }
    }
}
