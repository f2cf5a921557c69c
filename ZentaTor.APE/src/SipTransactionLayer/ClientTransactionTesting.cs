/*
 * Testing hooks for a SIP client transaction. Requests, responses or raw datagrams can be injected
 * as if received from, or sent to, an endpoint. The Allow events hand each message, the sending
 * transaction and the endpoint to a handler that returns a bool.
 */
using Independentsoft.Sip;
using System;
using System.Net;

namespace ZentaTor.APE.SipTransactionLayer
{
    public delegate bool AllowRequestDelegate( SipClientTransaction sender, Request request, IPEndPoint endPoint );
    public delegate bool AllowResponseDelegate( SipClientTransaction sender, Response response, IPEndPoint endPoint );

    public interface IClientTransactionTesting
    {
        void InjectIncomingMessage( Response response, IPEndPoint origin );
        void InjectIncomingMessage( Request request, IPEndPoint origin );
        /// <summary>
        /// Raw bytes, for datagrams not yet parsed into a message.
        /// </summary>
        void InjectIncomingMessage( Byte[] datagram, IPEndPoint origin );

        void InjectOutgoingMessage( Response response, IPEndPoint destination );
        void InjectOutgoingMessage( Request request, IPEndPoint destination );
        void InjectOutgoingMessage( Byte[] datagram, IPEndPoint destination );
                
        event AllowResponseDelegate AllowIncomingResponse;
        event AllowRequestDelegate AllowIncomingRequest;

        event AllowResponseDelegate AllowOutgoingResponse;
        event AllowRequestDelegate AllowOutgoingRequest; 
    }
}
