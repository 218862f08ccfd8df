// Stand-in keys: compiled only into the StandIn=true build (the start script's), never into a
// product build. The matching private key (standin-release.key) and MAC key are used by the
// stand-in server in stubs/standin_server.py; both are throw-away test keys for this machine.
namespace ElvaLio
{
    internal static class StandInKeys
    {
        public const string ReleasePublicKey = "<RSAKeyValue><Modulus>tUb+KgUfmPzeS96u6WnhzIuaGCOryThH+VAM5bERwl+MAljZ7Z/pEvAOtKK/Z8N7xcsvRvvjqpCH4JZM0ki2BRnxLLFtUvsQGk3wsG6U3tT3f6GpqDcHZJS03N0e+VM1Kw8Ld2zHJU6JYzuH7qDCK3UDxAv7cETOGgFcwqos48ebAn6/3RvQ+XfDKrukC2SX2E+AzxHxrQkOIMMCA+Z1k7mr7ecRUvmihSBO3MUhwe1ANLy4mdCw7OdjxuG4mPE1C2qPVrGMlIw6JGj1ntXEVXig2b5tSWnliIypOJyNK9sbklSxAgWw2l7keLcX0mPdHblX6zJDeAM7OKnXOQZLJnQnKGnqeJMa9+IWK5Z+tfqumNbnKErMWusfBRfmbHkw1/IVwhAP6g0NBEThkWa9gRakP9HAkoh2UBXr3RDLTdOF4fNNIxnFV0kK69dhElXDZ4b1dlKe7IEitLsY0fsWI5qzAvJWA4xR/xfo3C54WfmykWFeAMvNjBZ6BIMPVTDj</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string ConsoleMacKeyHex = "3f8a94a00f949f5f4215336e975ff21a5d76a05017a883ffdb3d311ff51dfc92";
    }
}
