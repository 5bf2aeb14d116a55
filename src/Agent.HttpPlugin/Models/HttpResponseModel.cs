namespace Agent.HttpPlugin.Models;

public class HttpResponseModel
{
    public int StatusCode { get; set; }
    public object? ResponseData { get; set; }
    public IDictionary<string, object> Headers { get; set; }
    public bool IsSuccessStatusCode { get; set; }
}
