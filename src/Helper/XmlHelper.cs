/*
 * Reads and writes an object of type T as XML with XmlSerializer. GetXmlData wraps a missing file,
 * denied access or an XmlException in an ApplicationException that names the file. SaveXmlData
 * wraps every failure. Both close their stream in a finally block.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MitaNix.PeopleMinder.Helper
{
	public class XmlHelper<T>
	{
		public static T GetXmlData(string fileName)
		{
			LoggingHelper.WriteMessage("GetXmlData(string): start", LoggingLevel.Verbose);

			TextReader xmlReader = null;
			// Created outside the try, so a type the serializer cannot handle throws its
			// InvalidOperationException without being wrapped.
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			try
			{
				xmlReader = new StreamReader(fileName);
				return (T) serializer.Deserialize(xmlReader);
			}
			catch (System.IO.FileNotFoundException fe)
			{
				throw new ApplicationException(
					string.Format("File {0} was not found.", fileName), fe);
			}
			catch (System.UnauthorizedAccessException ue)
			{
				throw new ApplicationException(
					"The ASPNET account does not have the access necessary to access the file at " + fileName + ". Change the access permissions for the ASPNET account.", ue);
			}
			catch (System.Xml.XmlException xe)
			{
				throw new ApplicationException(
					string.Format("XML Parsing error with file {0}.", fileName), xe);
			}
			finally // close the file
			{
				if (xmlReader != null)
				{
					xmlReader.Close();
					// The end entry is logged only when the file was opened.
					LoggingHelper.WriteMessage("GetXmlData(string): end", LoggingLevel.Verbose);
				}
			}
		}

		// saves XML data to the file at specific path
		public static void SaveXmlData(string fileName, T data)
		{
			LoggingHelper.WriteMessage("SaveXmlData(string): start", LoggingLevel.Verbose);

			TextWriter xmlWriter = null;
			try
			{
				// StreamWriter creates the file or overwrites an existing one before serialization
				// starts.
				xmlWriter = new StreamWriter(fileName);
				XmlSerializer serializer = new XmlSerializer(typeof(T));
				serializer.Serialize(xmlWriter, data);
			}
			catch (System.Security.SecurityException se)
			{
				throw new ApplicationException(
					"You don't have access to write to the file at " + fileName + ".", se);
			}
			catch (Exception ex)
			{
				// Any other failure, including IO and serialization errors, becomes a generic
				// ApplicationException with the original as inner exception.
				throw new ApplicationException("Error Saving XML Data", ex);
			}
			finally // close the file
			{
				if (xmlWriter != null)
				{
					xmlWriter.Close();
				}
			}

			// Skipped when an exception propagates, so this entry appears only after a successful
			// save.
			LoggingHelper.WriteMessage("SaveXmlData(string): end", LoggingLevel.Verbose);
		} // End SaveXMLData

	} // End XmlHelper class
}
