namespace DocumentStore
{
    /// <summary>
    /// Makes a remote folder usable with explicit credentials.
    /// </summary>
    public interface IRemoteFolderConnector
    {
        /// <summary>
        /// Create a connection to the remote folder with credentials. This method is needed on operating systems that
        /// cannot take additional credentials in file layer, e.g. Windows.
        /// </summary>
        /// <param name="remoteUnc">Address of the remote folder.</param>
        /// <returns>Connected remote path to use.</returns>
        string Connect(string remoteUnc);
    }
}
