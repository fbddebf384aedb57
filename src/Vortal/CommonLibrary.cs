/*
 * Shared plumbing for the receiver: settings read from appSettings on each access, plain data
 * entities, a business transaction that writes one log entry, and XML helpers. Two XML styles sit
 * side by side. DeserializeObjects uses XmlSerializer with its default root, which is the class
 * name. BaseEntity writes its root as the full type name, so a string written by one style cannot
 * be read by the other. Logging goes through Logger.Write with a category, either
 * "BusinessTransaction" or "Error".
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

using Vortal.CommonLibrary.Entities;

namespace Vortal.CommonLibrary.Common
{
	public static class CommonSettings
	{
		/// <summary>
		/// Each property reads the setting anew on every access, so a missing key yields null
		/// rather than an error.
		/// </summary>
		public static string ApplicationName { get { return ConfigurationManager.AppSettings["ApplicationName"]; } }
		public static string SystemUserCode { get { return ConfigurationManager.AppSettings["SystemUserCode"]; } }
		public static string SystemCompanyCode { get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; } }
	}
}

namespace Vortal.CommonLibrary.Entities
{
	public class ApplicationInfo
	{
		public string ClientApplicationName { get; set; }
		public DateTime ClientApplicationDateTime { get; set; }
	}

	public class SessionInfo
	{
		public string ResponsibleUser { get; set; }
		public string LoggedCompanyCode { get; set; }
	}

	public class ProcessInfo
	{
		public string ProcessCodeBuyerSide { get; set; }
		public string ProcessCodeSupplierSide { get; set; }
		public string DocumentIdentifier { get; set; }
		public string DocumentType { get; set; }
	}
}

namespace Vortal.CommonLibrary.Entities.Vortalreceiver
{
	public class VortalReceiverEnvelope
	{
		public string ProcedureReference { get; set; }
		public string ContractNoticeUID { get; set; }
		public DateTime ProposalDeadline { get; set; }
		/// <summary>Internal hashes of the uploaded files.</summary>
		public List<string> Documents { get; set; }
		/// <summary>User codes.</summary>
		public List<string> Roles { get; set; }
	}

	public class ReceiverReceipt
	{
		public string ReceiptCode { get; set; }
		public string ProcedureReference { get; set; }
		public DateTime GeneratedTime { get; set; }
	}

	/// <summary>
	/// Unlike the envelope and ReceiverReceipt above, this derives from BaseEntity, so it is
	/// written and read with its full type name as the root element.
	/// </summary>
	public class DocumentReceiver : Serialization.BaseEntity
	{
		public string ProcedureReference { get; set; }
		public string DocumentReference { get; set; }
		public List<string> Documents { get; set; }
	}
}

namespace Vortal.CommonLibrary.BusinessTransactions
{
	/// <summary>
	/// Holds a call's context and turns it into one log line on Execute; Dispose does nothing, so a
	/// using block around it only scopes the object.
	/// </summary>
	public class BusinessTransaction : IDisposable
	{
		private readonly string methodCall;
		private readonly ApplicationInfo application;
		private readonly SessionInfo session;
		private readonly ProcessInfo process;

		public BusinessTransaction(string methodCall, ApplicationInfo application, SessionInfo session, ProcessInfo process)
		{
			this.methodCall = methodCall;
			this.application = application;
			this.session = session;
			this.process = process;
		}

		/// <summary>Records the transaction as one log entry.</summary>
		public void Execute()
		{
			// Every context object is dereferenced, so a null application, session or process
			// throws NullReferenceException, while null strings inside them concatenate as empty.
			// The client time is written in round-trip ("o") format.
			Logger.Write(methodCall + " | " + application.ClientApplicationName + " " + application.ClientApplicationDateTime.ToString("o")
				+ " | user " + session.ResponsibleUser + " company " + session.LoggedCompanyCode
				+ " | buyer " + process.ProcessCodeBuyerSide + " supplier " + process.ProcessCodeSupplierSide
				+ " | " + process.DocumentType + " " + process.DocumentIdentifier, "BusinessTransaction");
		}

		public void Dispose()
		{
		}
	}
}

namespace Vortal.CommonLibrary.Helpers
{
	public static class DeserializeObjects
	{
		/// <summary>
		/// The entity argument only names the type: a new XmlSerializer for its runtime type reads
		/// the whole string, and the caller casts the result. A root element other than the class
		/// name throws InvalidOperationException.
		/// </summary>
		public static object GetDeserializeObjectsFromString(object entity, string xml)
		{
			using (StringReader reader = new StringReader(xml))
				return new XmlSerializer(entity.GetType()).Deserialize(reader);
		}

		/// <summary>
		/// Writes with the default root (the class name) and the utf-16 declaration that a
		/// StringWriter reports.
		/// </summary>
		public static string SerializeObject(object entity)
		{
			using (StringWriter writer = new StringWriter())
			{
				new XmlSerializer(entity.GetType()).Serialize(writer, entity);
				return writer.ToString();
			}
		}
	}

	public class LogHelper
	{
		/// <summary>
		/// One shared instance; the class holds no state.
		/// </summary>
		public static readonly LogHelper Instance = new LogHelper();

		public void Error(Exception e)
		{
			Logger.Write(e, "Error");
		}
	}
}

namespace Vortal.CommonLibrary.Serialization
{
	/// <summary>An entity written as one element named by its full type name.</summary>
	public abstract class BaseEntity
	{
		/// <summary>
		/// A new serializer is built on each call, with the runtime type's full name as its root,
		/// so each derived class gets its own root, such as Vortal.Receiver.Entities.VortalReceipt.
		/// </summary>
		private XmlSerializer Serializer()
		{
			return new XmlSerializer(GetType(), new XmlRootAttribute(GetType().ToString()));
		}

		public void SerializeToXml(XmlWriter writer)
		{
			Serializer().Serialize(writer, this);
		}

		/// <summary>Fills this entity from the element that the reader stands on.</summary>
		public void DeserializeFromXml(XmlReader reader)
		{
			// Deserialize returns a new object; copying every public property onto this instance
			// is what fills the existing entity.
			object read = Serializer().Deserialize(reader);
			foreach (PropertyInfo property in GetType().GetProperties())
				property.SetValue(this, property.GetValue(read));
		}
	}

	public static class BaseEntityDeserializer
	{
		/// <summary>
		/// Creates an empty T, moves the reader past the declaration and whitespace onto the root
		/// element, and lets the entity fill itself from there.
		/// </summary>
		public static T DeserializeFromXml<T>(string xml) where T : BaseEntity, new()
		{
			T entity = new T();
			using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
			{
				reader.MoveToContent();
				entity.DeserializeFromXml(reader);
			}
			return entity;
		}
	}
}
