// EWS SOAP client for FindItem, hand-written over System.ServiceModel.
namespace Exchange365WS
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml.Serialization;

    /// <summary>
    /// Namespace URIs for EWS messages (M) and types (T); message wrappers and response types use
    /// M, and most data types use T.
    /// </summary>
    internal static class Ns
    {
        public const string M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string T = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Ns.M)]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// The SOAP action is the messages namespace plus /FindItem, and ReplyAction "*" accepts a
        /// reply with any action. XmlSerializerFormat makes WCF use XmlSerializer, so the Xml*
        /// attributes below shape the wire format.
        /// </summary>
        [OperationContract(Action = Ns.M + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// Typed WCF client whose lifetime the caller owns: it must be closed after a successful call
    /// or aborted after a failure.
    /// </summary>
    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request)
        {
            // Channel is the proxy that ClientBase builds from the binding and address passed to
            // the constructor.
            return Channel.FindItem(request);
        }
    }

    /// <summary>
    /// IsWrapped = false puts the FindItem element straight into the SOAP body, and each
    /// MessageHeader field becomes its own SOAP header in the types namespace.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Ns.T)]
        public object ExchangeImpersonation;

        [MessageHeader(Namespace = Ns.T)]
        public object MailboxCulture;

        /// <summary>
        /// The field name differs from the element name, so Name sets the header element to
        /// RequestServerVersion.
        /// </summary>
        [MessageHeader(Namespace = Ns.T, Name = "RequestServerVersion")]
        public object RequestVersion;

        [MessageHeader(Namespace = Ns.T)]
        public object TimeZoneContext;

        /// <summary>
        /// This is a value-type enum, so unlike the object headers it always holds a value, and
        /// Seconds is its only member.
        /// </summary>
        [MessageHeader(Namespace = Ns.T)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageHeader(Namespace = Ns.T)]
        public object ManagementRole;

        [MessageBodyMember(Namespace = Ns.M, Order = 0)]
        public FindItemType FindItem;

        /// <summary>
        /// Arguments come in header order and then the body; ExchangeCalendarService passes null
        /// for every object header.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestVersion, object timeZoneContext,
            DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            MailboxCulture = mailboxCulture;
            RequestVersion = requestVersion;
            TimeZoneContext = timeZoneContext;
            DateTimePrecision = dateTimePrecision;
            ManagementRole = managementRole;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// C# forbids a member with its enclosing type's name, so the field carries a suffix and
        /// Name restores the FindItemResponse element name.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Ns.M, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Ns.T)]
    public enum DateTimePrecisionType { Seconds }

    [XmlType(Namespace = Ns.T)]
    public enum ItemQueryTraversalType { Shallow }

    [XmlType(Namespace = Ns.T)]
    public enum DefaultShapeNamesType { Default }

    /// <summary>
    /// XmlSerializer writes the member name as the wire text, so the lowercase spelling of calendar
    /// is what is sent.
    /// </summary>
    [XmlType(Namespace = Ns.T)]
    public enum DistinguishedFolderIdNameType { calendar }

    [XmlType(Namespace = Ns.T)]
    public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = Ns.M)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }

        /// <summary>
        /// The property is typed as object; XmlElement maps a CalendarViewType value to a
        /// CalendarView element, and a value of any other type has no mapping.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object Item { get; set; }

        /// <summary>
        /// Serialized as a wrapper element that holds one DistinguishedFolderId element per entry;
        /// null entries are not allowed.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.T, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        /// <summary>
        /// This follows XmlSerializer's Specified pattern: MaxEntriesReturned is written only while
        /// this flag is true.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }

        /// <summary>
        /// Written in xs:dateTime form, so the DateTime Kind decides the time-zone suffix; this is
        /// why callers convert to UTC first.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Ns.T)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = Ns.M)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = Ns.M)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Each FindItemResponseMessage element is read as the derived type, so casting an entry to
        /// FindItemResponseMessageType works.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlType(Namespace = Ns.M)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = Ns.M)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public class FindItemParentType
    {
        /// <summary>
        /// An Items element is read into an ArrayOfRealItemsType and held as object.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are mapped, so every deserialized entry is a
        /// CalendarItemType.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Categories arrive as a wrapper of String elements.
        /// </summary>
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = Ns.T)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
