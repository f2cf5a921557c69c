using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    /// <summary>
    /// The Lotus counterpart of IOOMContactData; it adds nothing to the shared contact contract.
    /// </summary>
    public interface ILOMContactData : IContactData
    {
    }
}
