#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PrometheusGrpc {

  /// <summary>Holder for reflection information generated from Protos/remote.proto</summary>
  public static class RemoteReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/remote.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static RemoteReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNQcm90b3MvcmVtb3RlLnByb3RvEgpwcm9tZXRoZXVzGhJQcm90b3MvdHlw",
            "ZXMucHJvdG8aEVByb3Rvcy9nb2dvLnByb3RvInoKDFdyaXRlUmVxdWVzdBIw",
            "Cgp0aW1lc2VyaWVzGAEgAygLMhYucHJvbWV0aGV1cy5UaW1lU2VyaWVzQgTI",
            "3h8AEjIKCG1ldGFkYXRhGAMgAygLMhoucHJvbWV0aGV1cy5NZXRyaWNNZXRh",
            "ZGF0YUIEyN4fAEoECAIQAyKuAQoLUmVhZFJlcXVlc3QSIgoHcXVlcmllcxgB",
            "IAMoCzIRLnByb21ldGhldXMuUXVlcnkSRQoXYWNjZXB0ZWRfcmVzcG9uc2Vf",
            "dHlwZXMYAiADKA4yJC5wcm9tZXRoZXVzLlJlYWRSZXF1ZXN0LlJlc3BvbnNl",
            "VHlwZSI0CgxSZXNwb25zZVR5cGUSCwoHU0FNUExFUxAAEhcKE1NUUkVBTUVE",
            "X1hPUl9DSFVOS1MQASI4CgxSZWFkUmVzcG9uc2USKAoHcmVzdWx0cxgBIAMo",
            "CzIXLnByb21ldGhldXMuUXVlcnlSZXN1bHQijwEKBVF1ZXJ5EhoKEnN0YXJ0",
            "X3RpbWVzdGFtcF9tcxgBIAEoAxIYChBlbmRfdGltZXN0YW1wX21zGAIgASgD",
            "EioKCG1hdGNoZXJzGAMgAygLMhgucHJvbWV0aGV1cy5MYWJlbE1hdGNoZXIS",
            "JAoFaGludHMYBCABKAsyFS5wcm9tZXRoZXVzLlJlYWRIaW50cyI5CgtRdWVy",
            "eVJlc3VsdBIqCgp0aW1lc2VyaWVzGAEgAygLMhYucHJvbWV0aGV1cy5UaW1l",
            "U2VyaWVzIl0KE0NodW5rZWRSZWFkUmVzcG9uc2USMQoOY2h1bmtlZF9zZXJp",
            "ZXMYASADKAsyGS5wcm9tZXRoZXVzLkNodW5rZWRTZXJpZXMSEwoLcXVlcnlf",
            "aW5kZXgYAiABKANCEaoCDlByb21ldGhldXNHcnBjYgZwcm90bzM="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::PrometheusGrpc.TypesReflection.Descriptor, global::GoGoProtos.GogoReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::PrometheusGrpc.WriteRequest), global::PrometheusGrpc.WriteRequest.Parser, new[]{ "Timeseries", "Metadata" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PrometheusGrpc.ReadRequest), global::PrometheusGrpc.ReadRequest.Parser, new[]{ "Queries", "AcceptedResponseTypes" }, null, new[]{ typeof(global::PrometheusGrpc.ReadRequest.Types.ResponseType) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PrometheusGrpc.ReadResponse), global::PrometheusGrpc.ReadResponse.Parser, new[]{ "Results" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PrometheusGrpc.Query), global::PrometheusGrpc.Query.Parser, new[]{ "StartTimestampMs", "EndTimestampMs", "Matchers", "Hints" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PrometheusGrpc.QueryResult), global::PrometheusGrpc.QueryResult.Parser, new[]{ "Timeseries" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::PrometheusGrpc.ChunkedReadResponse), global::PrometheusGrpc.ChunkedReadResponse.Parser, new[]{ "ChunkedSeries", "QueryIndex" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
#endregion Designer generated code
