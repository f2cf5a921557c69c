namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// A generic callback delegate declaration
    /// All CallbackCapsule users must declare their callback-methods using this delegate
    /// </summary>
    /// <param name="args">The arguments object passed in that you can use to hold appropriate data (you define this yourself)</param>
    public delegate MethodInvocationResult CallbackCapsuleCallback( ICallbackCapsuleArgs args );
    /// <summary>
    /// Receives the main callback's result. Its implicit bool conversion treats null as failure.
    /// </summary>
    public delegate void ErrorCallback( MethodInvocationResult main_callback_result );
}
