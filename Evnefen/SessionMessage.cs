namespace Evnefen;

/// <summary>
/// Message types for YAMQ session layer communication.
/// </summary>
internal enum SessionMessage
{
    /// <summary>
    /// Initial handshake request from client to server.
    /// Contains client identity information.
    /// Wire format: [type=0][payload (empty)]
    /// </summary>
    Hello = 0,

    /// <summary>
    /// Avatar challenge response from server.
    /// Server sends the node's channel avatar.
    /// Wire format: [type=1][payload (avatar string)]
    /// </summary>
    Welcome = 1,

    /// <summary>
    /// Initial handshake response from server.
    /// Contains nonce and authentication requirements.
    /// Wire format: [type=2][payload (nonce string)]
    /// </summary>
    Handshake = 2,

    /// <summary>
    /// Challenge message from server (encrypted nonce).
    /// Client must decrypt to prove identity.
    /// Wire format: [type=3][payload (encrypted bytes)]
    /// </summary>
    Challenge = 3,

    /// <summary>
    /// Challenge response from client.
    /// Contains decrypted nonce to prove identity.
    /// Wire format: [type=4][payload (challenge string)]
    /// </summary>
    Response = 4,

    /// <summary>
    /// Success message from the server.
    /// Wire format: [type=5][payload (empty)]
    /// </summary>
    Success = 5,

    /// <summary>
    /// Ready message from the client.
    /// Wire format: [type=6][payload (empty)]
    /// </summary>
    Ready = 6,

    /// <summary>
    /// Generic message with opaque binary data.
    /// Contains actual application payload.
    /// Wire format: [type=7][payload (message data)]
    /// </summary>
    Message = 7,

    /// <summary>
    /// Error response indicating authentication failure or protocol error.
    /// Wire format: [type=8][payload (error string)]
    /// </summary>
    Error = 8,

    /// <summary>
    /// Empty ping between peers.
    /// Wire format: [type=9][payload (empty)]
    /// </summary>
    Ping = 9,

    /// <summary>
    /// An empty Pong message.
    /// Wire format: [type=10][payload (empty)]
    /// </summary>
    Pong = 10,

    /// <summary>
    /// Message to gracefully terminate a session.
    /// Wire format: [type=11][payload (empty)]
    /// </summary>
    Goodbye = 11,

    /// <summary>
    /// Message indicating receipient should stop attempting to reconnect to us.
    /// Wire format: [type=12][payload (empty)]
    /// </summary>
    StopReconnecting = 12,
}
