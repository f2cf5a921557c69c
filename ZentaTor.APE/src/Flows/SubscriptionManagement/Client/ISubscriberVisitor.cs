/*
 * Declares one Visit overload for each of the three subscriber types; which overload runs depends
 * on the static type of the argument passed.
 */
namespace ZentaTor.APE.Flows.SubscriptionManagement.Client
{
	/// <summary>
	/// Dynamic double dispatching visitor.
	/// </summary>
	public interface ISubscriberVisitor
    {
        void Visit( DialogEventPackage.DialogEventSubscriber dialog_subscriber );
        void Visit( PresenceEventPackage.PresenceEventSubscriber presence_subscriber );
        void Visit( RlsEventPackage.RlsEventSubscriber rls_subscriber );
	}
}
