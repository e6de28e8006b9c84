namespace CYREZA.Core.Http
{
    // The cloud API root that the HTTP clients append their "v2/..." paths to; the same
    // host as CloudApiEndpoints.V1Base and V2Base.
    public static class CloudHttpClientFactory
    {
        public const string BaseAddress = "https://server.dictation.example/";
    }
}
