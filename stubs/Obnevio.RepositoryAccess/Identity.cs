// Stand-in for LfPortable.Security.Principal: the identity of a repository user, as the
// repository server reports it for sessions, check-outs and persistent locks.
namespace LfPortable.Security.Principal
{
    public class LFUserIdentity
    {
        public LFUserIdentity(string value) { Value = value; }

        public string Value { get; }
    }
}
