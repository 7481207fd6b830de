/*
 * Declares per-repository error lists held in Redis, a listing of repositories holding errors, and
 * a per-repository lock.
 */
using System.Collections.Generic;

namespace IntegrationsUtil
{
    public interface IRedisUtil
    {
        List<MessageClass> ReadErrors(string repoName);
        void WriteError(MessageClass message, string repoName);
        void ClearErrors(string repoName);
        List<string> GetAllReposWithError();
        DistributedLock RetrieveRedisLock(string repoName);
    }
}
