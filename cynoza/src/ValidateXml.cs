/*
 * Validates XML text against an XSD schema embedded in the calling assembly and collects each
 * error as an XmlError. The schema set is static, so every instance adds its schema to the same
 * set, and each validation checks against all schemas added so far. Validate reads a file and runs
 * DoValidation; Errors runs it itself when no validation has run yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace _cynoza
{
	public class ValidateXml
	{
		private static XmlSchemaSet fSchema = new XmlSchemaSet();

		private List<XmlError> fErrorList;

		private string fXml;

		public List<XmlError> Errors
		{
			get
			{
				if (fErrorList == null)
				{
					DoValidation();
				}
				return fErrorList;
			}
		}

		public string XmlText
		{
			get { return fXml; }
		}

		public ValidateXml(string pXsdResource)
		{
			// The name is an underscore, the calling assembly's name, a dot and pXsdResource;
			// assembly App with "Tune.xsd" gives "_App.Tune.xsd".
			string resourceName = "_" + Assembly.GetCallingAssembly().GetName().Name + "." + pXsdResource;

			Stream manifestResourceStream = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName);
			// Read problems go to a handler with an empty body, so they are dropped.
			XmlSchema xmlSchema = XmlSchema.Read(manifestResourceStream, fSchema_ValidationEventHandler);
			manifestResourceStream.Close();

			// An exception from Add is passed on to the caller, so no validation runs without
			// the schema.
			fSchema.Add(xmlSchema);
			// The shared set keeps one subscription of the handler, however many instances there
			// are.
			fSchema.ValidationEventHandler -= fSchema_ValidationEventHandler;
			fSchema.ValidationEventHandler += fSchema_ValidationEventHandler;
			fSchema.Compile();
		}

		/// <summary>
		/// Empty on purpose of the code as shown: events sent here are discarded.
		/// </summary>
		private static void fSchema_ValidationEventHandler(object pSender, ValidationEventArgs pE)
		{
		}

		public bool Validate(FileInfo pXmlFile)
		{
			if (pXmlFile.Exists)
			{
				fXml = File.ReadAllText(pXmlFile.FullName);
				DoValidation();
				if (Errors.Count == 0)
				{
					return true;
				}
				return false;
			}
			return false;
		}

		private void LogCompileErrors(object sender, ValidationEventArgs args)
		{
			if (args.Severity == XmlSeverityType.Error)
			{
				fErrorList.Add(new XmlError(args.Message, args.Exception));
			}
		}

		private void DoValidation()
		{
			if (fErrorList == null)
			{
				fErrorList = new List<XmlError>();
			}
			fErrorList.Clear();
			try
			{
				XmlReaderSettings xmlReaderSetting = new XmlReaderSettings();
				xmlReaderSetting.ValidationType = ValidationType.Schema;
				xmlReaderSetting.Schemas = fSchema;
				// The settings have no handler, so the first schema error during Load throws and
				// gives one entry. A document that loads is then validated again, and
				// LogCompileErrors keeps every Error-severity item but drops warnings.
				xmlReaderSetting.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema | XmlSchemaValidationFlags.ReportValidationWarnings | XmlSchemaValidationFlags.ProcessIdentityConstraints | XmlSchemaValidationFlags.AllowXmlAttributes;
				xmlReaderSetting.ConformanceLevel = ConformanceLevel.Auto;
				XmlTextReader xmlTextReader = new XmlTextReader(new StringReader(fXml));
				// With no resolver, the reader does not fetch external resources such as DTDs.
				xmlTextReader.XmlResolver = null;
				XmlReader xmlReader = XmlReader.Create(xmlTextReader, xmlReaderSetting);
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(xmlReader);
				xmlDocument.Validate(new ValidationEventHandler(LogCompileErrors));
			}
			catch (Exception exception)
			{
				// Each branch picks the XmlError constructor that keeps line details; any other
				// exception keeps only its message.
				if (exception is XmlSchemaException)
				{
					fErrorList.Add(new XmlError(exception.Message, exception as XmlSchemaException));
				}
				else
				{
					if (!(exception is XmlException))
					{
						fErrorList.Add(new XmlError(exception.Message, exception));
						return;
					}
					fErrorList.Add(new XmlError(exception.Message, (XmlException)exception));
				}
			}
		}
	}
}
