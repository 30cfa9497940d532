namespace CysaRia
{
    /// <summary>
    /// The parent account token and this device's id, set when the website hands over the token
    /// during device registration.
    /// </summary>
    public class AccountInfo
    {
        public string token;
        public string deviceId;
    }
}
