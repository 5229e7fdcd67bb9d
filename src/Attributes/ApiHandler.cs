namespace VCCApp.Attributes;

/// <summary>
/// Marks an HTTPHandlers method as the handler of Method on /api{Path}.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ApiHandler : Attribute
{
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        DELETE
    }

    public HttpMethod Method { get; }
    public string Path { get; }

    public ApiHandler(string path) : this(HttpMethod.GET, path)
    {
    }

    public ApiHandler(HttpMethod method, string path)
    {
        Method = method;
        Path = path;
    }
}

/// <summary>
/// Overrides the default handler timeout, in milliseconds.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ApiTimeoutAttribute : Attribute
{
    public int Timeout { get; }

    public ApiTimeoutAttribute(int timeout)
    {
        Timeout = timeout;
    }
}
