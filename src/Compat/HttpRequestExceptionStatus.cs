using System.Net;

namespace System.Net.Http;

/// <summary>
/// net48's HttpRequestException has no StatusCode and no constructor taking one: the code is kept in
/// the exception's Data, made with HttpRequestException.Create(message, inner, statusCode).
/// </summary>
internal static class HttpRequestExceptionStatus
{
    private const string Key = "StatusCode";

    extension(HttpRequestException exception)
    {
        public HttpStatusCode? StatusCode => exception.Data[Key] as HttpStatusCode?;

        public static HttpRequestException Create(string message, Exception? inner, HttpStatusCode? statusCode)
        {
            var created = new HttpRequestException(message, inner);
            created.Data[Key] = statusCode;
            return created;
        }
    }
}
