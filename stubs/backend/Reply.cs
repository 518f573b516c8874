// stubs/backend — stand-in for the program's backend: one HTTP answer (status, body, content type).
using System.Text;
using System.Text.Json;

namespace SolriRen.Backend;

public sealed class Reply
{
    private static readonly JsonSerializerOptions WriteOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private Reply(int status, byte[] body, string contentType, string? fileName = null)
    {
        Status = status;
        Body = body;
        ContentType = contentType;
        FileName = fileName;
    }

    public int Status { get; }
    public byte[] Body { get; }
    public string ContentType { get; }
    /// <summary>Named in a Content-Disposition header when set.</summary>
    public string? FileName { get; }

    public static Reply Json(object value, int status = 200) =>
        new(status, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, WriteOptions)), "application/json; charset=utf-8");

    /// <summary>Error answers carry plain text, which the client shows as the server's answer.</summary>
    public static Reply Text(int status, string text) => new(status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");

    public static Reply Bytes(byte[] body, string contentType, string? fileName = null) => new(200, body, contentType, fileName);

    public static Reply NotFound(string what = "Not found.") => Text(404, what);
}
