// Stand-in for the maker's API core library (Jalvavik.Api.Core): exceptions, typed strings with
// their JSON converter, and the response messages that services answer with.
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvavik.Api.Core.Enums;

namespace Jalvavik.Api.Core.Exceptions
{
    public class ApiFatalException : Exception
    {
        public ApiFatalException(string message) : base(message)
        {
        }
    }
}

namespace Jalvavik.Api.Core.Types
{
    /// <summary>A string value with a type of its own; two of the same type are equal when their values are.</summary>
    public abstract class TypedString<T> where T : TypedString<T>, new()
    {
        private string _value = string.Empty;

        protected static T Init(string value) => Create(value);

        internal static T Create(string value)
        {
            var typed = new T();
            typed._value = value;
            return typed;
        }

        public override string ToString() => _value;

        public static explicit operator string(TypedString<T> typed) => typed._value;

        public override bool Equals(object? obj) => obj is T other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public static bool operator ==(TypedString<T>? left, TypedString<T>? right) => Equals(left, right);

        public static bool operator !=(TypedString<T>? left, TypedString<T>? right) => !Equals(left, right);
    }

    public static class TypedStringExtensions
    {
        public static T AsTyped<T>(this string value) where T : TypedString<T>, new() => TypedString<T>.Create(value);
    }

    /// <summary>Reads and writes a typed string as its plain string.</summary>
    public class TypedStringJsonConverter<T> : JsonConverter<T> where T : TypedString<T>, new()
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetString()!.AsTyped<T>();

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}

namespace Jalvavik.Api.Core.Abstract
{
    public abstract class BaseApiResponseDto
    {
    }
}

namespace Jalvavik.Api.Core.Enums
{
    [JsonConverter(typeof(JsonStringEnumConverter<ResponseErrorCode>))]
    public enum ResponseErrorCode
    {
        NoError,
        InvalidData,
        UnexpectedError
    }
}

namespace Jalvavik.Api.Core.Response
{
    public interface IApiResponseMessage
    {
        ResponseErrorCode Code { get; }
        string? Message { get; }
    }

    public interface IApiPagedListResponse<T> : IApiResponseMessage
    {
        IEnumerable<T> Items { get; }
        int Total { get; }
        int Begin { get; }
        int Count { get; }
    }
}

namespace Jalvavik.Api.Core.Response.Factory
{
    using Jalvavik.Api.Core.Response;

    public static class ApiResponseFactory
    {
        public static IApiResponseMessage Create(ResponseErrorCode code, string? message = null)
            => new ApiResponseMessage(code, message);

        public static IApiPagedListResponse<T> CreatePagedListResponse<T>(ResponseErrorCode code, IEnumerable<T> items,
            int total, int begin, int count)
            => new ApiPagedListResponse<T>(code, null, items, total, begin, count);
    }

    public record ApiResponseMessage(ResponseErrorCode Code, string? Message) : IApiResponseMessage;

    public record ApiPagedListResponse<T>(ResponseErrorCode Code, string? Message, IEnumerable<T> Items, int Total,
        int Begin, int Count) : ApiResponseMessage(Code, Message), IApiPagedListResponse<T>;
}
