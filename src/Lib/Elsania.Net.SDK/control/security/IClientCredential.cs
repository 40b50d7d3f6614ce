namespace CalvaRia.Security
{
    /// <summary>
    /// OAuth client credential
    /// </summary>
    public interface IClientCredential
    {
        string ClientId { get; }

        string ClientSecret { get; }
    }
}
