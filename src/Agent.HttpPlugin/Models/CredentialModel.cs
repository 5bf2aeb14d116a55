namespace Agent.HttpPlugin.Models;

public class CredentialModel
{
    public string? Login { get; set; }
    public string? Password { get; set; }
}
