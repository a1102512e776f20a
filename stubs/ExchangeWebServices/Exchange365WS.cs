// Stand-in of the Exchange365WS SOAP proxy (Exchange Web Services): a WCF client over
// System.ServiceModel.Http with the plain data classes and members that the legacy API uses.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Exchange365WS
{
    [ServiceContract(Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages")]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = "http://schemas.microsoft.com/exchange/services/2006/messages/FindItem")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    public class FindItemRequest
    {
        /// <summary>
        /// Only dateTimePrecision and findItem are kept. The generated EWS proxy keeps the
        /// impersonation, security context, request version, time-zone context and management role
        /// as SOAP headers; this stub drops them.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object requestVersion,
            object timeZoneContext, DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }

        public DateTimePrecisionType DateTimePrecision { get; set; }
        public FindItemType FindItem { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public string ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string[] Categories { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
    }

    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }
        public object Item { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public BaseFolderIdType[] ParentFolderIds { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    /// <summary>
    /// Only five folder names are defined here, while EWS defines many more distinguished folders.
    /// </summary>
    public enum DistinguishedFolderIdNameType
    {
        calendar,
        contacts,
        deleteditems,
        drafts,
        inbox
    }

    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }
}
