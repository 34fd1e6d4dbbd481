/*
 * Describes the server's JSON envelope (success, data, meta and error), which ApiClient.Unwrap
 * deserializes with the web options. The error field passes through ApiErrorBodyConverter, which
 * accepts either a plain string or an object and turns empty or unusable values into null. Unwrap
 * therefore treats a reply as failed only when it holds real error content or success is false.
 * ApiErrorCodes maps known codes to Vietnamese UI text, and ApiException carries the code and the
 * HTTP status to callers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelraRex.Core.Api
{
    public sealed class ApiEnvelope<T>
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("data")] public T? Data { get; set; }
        /// <summary>
        /// When meta is absent this stays a default JsonElement, whose ValueKind is Undefined.
        /// </summary>
        [JsonPropertyName("meta")] public JsonElement Meta { get; set; }
        [JsonPropertyName("error"), JsonConverter(typeof(ApiErrorBodyConverter))]
        public ApiErrorBody? Error { get; set; }
    }

    public sealed class ApiErrorBody
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("details")] public JsonElement Details { get; set; }
    }

    public sealed class ApiErrorBodyConverter : JsonConverter<ApiErrorBody?>
    {
        public override ApiErrorBody? Read(ref Utf8JsonReader reader, System.Type type, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    // Common from gateways/security middleware for protected routes:
                    // "error":"Authentication failed"
                    var plainMessage = reader.GetString() ?? "";
                    // A blank string counts as no error. Otherwise Code stays empty, which Unwrap
                    // keeps, so Friendly falls back to this message.
                    return string.IsNullOrWhiteSpace(plainMessage)
                        ? null
                        : new ApiErrorBody { Code = "", Message = plainMessage };
                case JsonTokenType.StartObject:
                    // ParseValue consumes the whole object and leaves the reader on its end token,
                    // as a converter must.
                    using (var doc = JsonDocument.ParseValue(ref reader))
                    {
                        var e = doc.RootElement;
                        var body = new ApiErrorBody
                        {
                            Code = Text(e, "code"),
                            Message = Text(e, "message"),
                        };
                        // Clone detaches details from the document, which is disposed when this
                        // block ends.
                        if (e.TryGetProperty("details", out var d))
                            body.Details = d.Clone();
                        // An object with neither code nor message, such as {} or one with only
                        // numeric fields, is treated as no error.
                        return string.IsNullOrEmpty(body.Code) && string.IsNullOrEmpty(body.Message)
                            ? null
                            : body;
                    }
                case JsonTokenType.Null:
                    return null;
                default:
                    // Numbers, booleans and arrays are skipped, so the rest of the envelope still
                    // deserializes.
                    reader.Skip();
                    return null;
            }
        }

        /// <summary>
        /// A value that is missing or not a string reads as empty instead of throwing.
        /// </summary>
        private static string Text(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "";

        /// <summary>
        /// Writes only code and message; details are never written.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ApiErrorBody? value, JsonSerializerOptions options)
        {
            if (value == null) { writer.WriteNullValue(); return; }
            writer.WriteStartObject();
            writer.WriteString("code", value.Code);
            writer.WriteString("message", value.Message);
            writer.WriteEndObject();
        }
    }

    /// <summary>Server app-code catalog.</summary>
    public static class ApiErrorCodes
    {
        public const string Unauthorized = "UNAUTHORIZED";
        public const string Forbidden = "FORBIDDEN";
        public const string BusinessAccessDenied = "BUSINESS_ACCESS_DENIED";
        public const string ValidationError = "VALIDATION_ERROR";
        public const string NotFound = "NOT_FOUND";
        public const string Conflict = "CONFLICT";
        public const string VersionConflict = "VERSION_CONFLICT";
        public const string InsufficientStock = "INSUFFICIENT_STOCK";
        public const string PaymentExceedsTotal = "PAYMENT_EXCEEDS_TOTAL";
        public const string CreditLimitExceeded = "CREDIT_LIMIT_EXCEEDED";
        public const string IdempotencyConflict = "IDEMPOTENCY_CONFLICT";
        public const string Internal = "INTERNAL_ERROR";

        /// <summary>Vietnamese UI message for a server app-code; falls back to the given text.</summary>
        public static string Friendly(string code, string fallback)
        {
            // Known codes get fixed text whatever the server sent. Others, including
            // VALIDATION_ERROR and CONFLICT, show the server's text, or a generic message when it
            // is blank.
            return code switch
            {
                Unauthorized => "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.",
                Forbidden => "Tài khoản của bạn không có quyền thực hiện thao tác này.",
                BusinessAccessDenied => "Bạn không có quyền truy cập cơ sở kinh doanh này.",
                NotFound => "Không tìm thấy dữ liệu yêu cầu.",
                InsufficientStock => "Không đủ tồn kho để thực hiện giao dịch.",
                PaymentExceedsTotal => "Số tiền thanh toán vượt quá giá trị đơn hàng.",
                CreditLimitExceeded => "Khách hàng đã vượt hạn mức công nợ cho phép.",
                VersionConflict => "Dữ liệu vừa được người khác thay đổi. Vui lòng tải lại và thử lại.",
                IdempotencyConflict => "Yêu cầu này đã được gửi trước đó với nội dung khác.",
                _ => string.IsNullOrWhiteSpace(fallback) ? "Đã xảy ra lỗi không xác định." : fallback,
            };
        }
    }

    public sealed class ApiException : System.Exception
    {
        public string Code { get; }
        public int StatusCode { get; }

        public ApiException(string code, string message, int statusCode) : base(message)
        {
            Code = code;
            StatusCode = statusCode;
        }

        /// <summary>
        /// True for an HTTP 401, or for an UNAUTHORIZED code at any status, such as an envelope
        /// error sent with 200.
        /// </summary>
        public bool IsAuthExpired => StatusCode == 401 || Code == ApiErrorCodes.Unauthorized;
    }
}
