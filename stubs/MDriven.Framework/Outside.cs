// Stand-ins for outside services the code calls: the model server's web api client (MDriven.WebApi.Client),
// the realtime and REST call patterns (MDriven.Net.Http), and the AI chat service (Azure.AI.OpenAI), which is a
// server that cannot be had here. Each does its plain work over HTTP; none answers for a server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MDriven.Net.Http
{
    public static class RealtimeStateSubscriberService
    {
        public static bool SkipSignalR { get; set; }
    }

    public interface IRealtimeStateSubscriberService
    {
        void GetAllIsWellInfoSentByServer(out string usersessioncombo, out int versionid, out DateTime lastsent, out DateTime lastevolved);
    }

    /// <summary>
    /// What the model server tells a server-mode space: the data version of the slot's store (a save anywhere
    /// raises it), that the server is alive, and when the model it serves last changed (an evolve).
    /// </summary>
    public class RealtimeStateSubscriberServiceImpl : IRealtimeStateSubscriberService
    {
        readonly Eco.Persistence.ObjectStore _store;
        readonly Func<DateTime> _modelTime;
        public RealtimeStateSubscriberServiceImpl(Eco.Persistence.ObjectStore store, Func<DateTime> modelTime)
        {
            _store = store;
            _modelTime = modelTime;
        }
        public void GetAllIsWellInfoSentByServer(out string usersessioncombo, out int versionid, out DateTime lastsent, out DateTime lastevolved)
        {
            usersessioncombo = "";
            lock (_store.Lock) versionid = (int)_store.Version;
            lastsent = DateTime.Now;
            lastevolved = _modelTime();
        }
    }

    public class InfoToDecernIfWeNeedNewAccessToken
    {
        public bool GotUnauthorized { get; set; }
        public bool WeShouldGetNewAccessTokenAndTryAgain() => GotUnauthorized;
    }

    /// <summary>The model's REST call patterns; this stand-in handles none of them.</summary>
    public static class PatternBasedMethodsPrio1
    {
        public static bool CheckAndHandleSupportedImports(EcoSpace es, HttpClient client, IClassifier classifier, IObject theobject, IMethod method, IModifiableVariableList variables, out IElement result, InfoToDecernIfWeNeedNewAccessToken tokenInfo)
        {
            result = null;
            return false;
        }
    }

    /// <summary>Tokens of a user live in the SysUser's AccessToken, RefreshToken and TokenExpires attributes.</summary>
    public static class GraphAPISupport
    {
        public static string SysTokenCryptSecret { get; set; }

        public static void GetSysToken(IObject user, string kind, out string accessToken, out string refreshToken, out DateTime expires)
        {
            accessToken = user?.Properties.TryGetName("AccessToken")?.GetValue<string>() ?? "";
            refreshToken = user?.Properties.TryGetName("RefreshToken")?.GetValue<string>() ?? "";
            expires = user?.Properties.TryGetName("TokenExpires")?.AsObject as DateTime? ?? DateTime.MinValue;
        }

        public static void UpdateSysToken(IObject user, string kind, string accessToken, string refreshToken)
        {
            user.Properties.TryGetName("AccessToken")?.SetValue(accessToken);
            user.Properties.TryGetName("RefreshToken")?.SetValue(refreshToken);
        }
    }
}

namespace MDriven.WebApi.Client
{
    public class Login_Args { public string User { get; set; } public string Password { get; set; } }
    public class Login_Result { public string Result { get; set; } }
    public class SubmitNewModelArgs { public byte[] Modlrcontent { get; set; } public string AppSlot { get; set; } public bool AutomatedDeploy { get; set; } }
    public class SubmitNewModelResult { public string Result { get; set; } }

    public static class WEBAPIProxy
    {
        /// <summary>Posts the arguments as JSON to the client's base address plus the method name and reads the answer.</summary>
        public static object GenericSend(HttpClient client, string method, object args, Type resultType)
        {
            var response = client.PostAsync(method, new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json")).Result;
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result, resultType);
        }
    }
}

namespace Azure
{
    public class AzureKeyCredential
    {
        public AzureKeyCredential(string key) { Key = key; }
        public string Key { get; }
    }

    /// <summary>
    /// Azure's Response&lt;T&gt; is abstract and also gives the raw HTTP response. This one is a
    /// plain class that only holds the value.
    /// </summary>
    public class Response<T>
    {
        public Response(T value) { Value = value; }
        public T Value { get; }
    }
}

namespace Azure.AI.OpenAI
{
    public abstract class ChatRequestMessage
    {
        protected ChatRequestMessage(string role, string content) { Role = role; Content = content; }
        public string Role { get; }
        public string Content { get; }
    }
    public class ChatRequestSystemMessage : ChatRequestMessage { public ChatRequestSystemMessage(string c) : base("system", c) { } }
    public class ChatRequestUserMessage : ChatRequestMessage { public ChatRequestUserMessage(string c) : base("user", c) { } }
    public class ChatRequestAssistantMessage : ChatRequestMessage { public ChatRequestAssistantMessage(string c) : base("assistant", c) { } }

    public readonly struct ChatRole
    {
        readonly string _value;
        ChatRole(string value) { _value = value; }
        public static ChatRole System => new ChatRole("system");
        public static ChatRole User => new ChatRole("user");
        public static ChatRole Assistant => new ChatRole("assistant");
        public override string ToString() => _value;
    }

    public class ChatCompletionsOptions
    {
        public int? MaxTokens { get; set; }
        public float? Temperature { get; set; }
        public IList<ChatRequestMessage> Messages { get; } = new List<ChatRequestMessage>();
    }

    public class ChatResponseMessage { public string Content { get; set; } }
    public class ChatChoice { public ChatResponseMessage Message { get; set; } public string FinishReason { get; set; } }
    public class CompletionsUsage { public int TotalTokens { get; set; } public int PromptTokens { get; set; } public int CompletionTokens { get; set; } }
    public class ChatCompletions { public IReadOnlyList<ChatChoice> Choices { get; set; } public CompletionsUsage Usage { get; set; } }

    /// <summary>Posts the chat to the endpoint's chat/completions and reads the first choice and the usage.</summary>
    public class OpenAIClient
    {
        static readonly HttpClient _http = new HttpClient();
        readonly Uri _endpoint;
        readonly Azure.AzureKeyCredential _key;

        public OpenAIClient(Uri endpoint, Azure.AzureKeyCredential key) { _endpoint = endpoint; _key = key; }

        public Azure.Response<ChatCompletions> GetChatCompletions(ChatCompletionsOptions options)
        {
            var body = new JObject
            {
                ["messages"] = new JArray(options.Messages.Select(m => new JObject { ["role"] = m.Role, ["content"] = m.Content })),
                ["max_tokens"] = options.MaxTokens,
                ["temperature"] = options.Temperature
            };
            // Azure's client posts to the deployment's path under openai/deployments and adds an
            // api-version query parameter. This stub appends chat/completions to the endpoint as
            // given and sends no api-version.
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_endpoint, "chat/completions"))
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("api-key", _key.Key);
            var response = _http.Send(request);
            var text = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
                throw new Exception("The chat service answered " + (int)response.StatusCode + ": " + text);
            var json = JObject.Parse(text);
            return new Azure.Response<ChatCompletions>(new ChatCompletions
            {
                Choices = json["choices"].Select(c => new ChatChoice { Message = new ChatResponseMessage { Content = (string)c["message"]?["content"] }, FinishReason = (string)c["finish_reason"] }).ToList(),
                Usage = new CompletionsUsage { TotalTokens = (int?)json["usage"]?["total_tokens"] ?? 0, PromptTokens = (int?)json["usage"]?["prompt_tokens"] ?? 0, CompletionTokens = (int?)json["usage"]?["completion_tokens"] ?? 0 }
            });
        }
    }
}
