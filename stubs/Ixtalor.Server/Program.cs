// A plain stand-in for the servers the agent talks to, not a rebuild of them: the scheduler (version
// routes and SignalR hub), the collector (gRPC stream service, logs and metrics routes), the agents API's
// system coordinator key and Consul's key/value store. It prints every call it gets, keeps what arrives
// for GET /control/collected, and has control routes a person drives with curl (see the README).
using Ixtalor.Server;

await StandInServer.Build(args).RunAsync();
