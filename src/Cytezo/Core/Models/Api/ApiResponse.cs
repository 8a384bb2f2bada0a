/*
 * Response envelopes: a generic result with success flag, message, payload, named error lists,
 * status code and a transient-error flag, plus an authentication payload of user and token.
 */
using System.Collections.Generic;

namespace CyteZo.Core.Models.Api
{
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public T? Data { get; set; }
        public Dictionary<string, List<string>>? Errors { get; set; }
        public int? StatusCode { get; set; }
        public bool IsTransientError { get; set; }
    }

    public class AuthResponse
    {
        public UserData? User { get; set; }
        public string? Token { get; set; }
    }
}
