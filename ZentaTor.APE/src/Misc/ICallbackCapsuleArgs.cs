namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// Marks the argument object that a CallbackCapsule hands to its callbacks.
    /// </summary>
    public interface ICallbackCapsuleArgs
    {
    }
}
