/*
 * Extension methods on HttpRequest build HttpResponseMessage objects with the given status code.
 * The error variant also adds the exception message as plain string content. Neither method reads
 * the request.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;

namespace StreamingAppGenericAPIAndControllers
    {
        public static class ExtensionsForCore
        {
            public static HttpResponseMessage CreateResponse(this HttpRequest requestMessage, HttpStatusCode statusCode)
            {
                var ret = new HttpResponseMessage();
                ret.StatusCode = statusCode;
                return ret;
            }
            public static HttpResponseMessage CreateErrorResponse(this HttpRequest requestMessage, HttpStatusCode statusCode, Exception ex)
            {
                var htr = new HttpResponseMessage();
                htr.StatusCode = statusCode;
                // Only the message text goes out, with no stack trace or inner exceptions.
                htr.Content = new StringContent(ex.Message);
                return htr;
            }
        }
}
