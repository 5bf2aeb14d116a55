namespace Agent.HttpPlugin.Models;

public class ProxyModel
{
    public string Address { get; set; }
    public CredentialModel Credentials { get; set; }
    public string[] Bypasslist { get; set; }
}
