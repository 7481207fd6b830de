// Stand-in for the repository client's field classes (Field, FieldInfo, FieldType,
// FieldValueCollection) and its errors (ObnevioRepositoryException, MultiStatusException with
// one InnerExtraException per rejected field), reading the in-memory RepositoryServer.
using System;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    public enum FieldType { Text, Memo, Integer, Short, Decimal, Date, DateTime, Time }

    public class FieldInfo
    {
        internal FieldInfo(string name, FieldType type, int length, bool isMultiValue, bool required)
        {
            Name = name;
            FieldType = type;
            Length = length;
            IsMultiValue = isMultiValue;
            Required = required;
        }

        public string Name { get; }
        public FieldType FieldType { get; }
        public int Length { get; }
        public bool IsMultiValue { get; }
        internal bool Required { get; }
    }

    public static class Field
    {
        public static FieldInfo GetInfo(string name, Session session)
        {
            RepositoryServer.Repo repo = session.Connected();
            lock (repo)
            {
                if (!repo.Fields.TryGetValue(name, out FieldInfo fi))
                    throw new ObnevioRepositoryException(RepositoryServer.FieldNotFound, $"Field \"{name}\" does not exist.");
                return fi;
            }
        }
    }

    public class FieldValueCollection
    {
        internal readonly Dictionary<string, object> Values;

        internal FieldValueCollection(Dictionary<string, object> values)
        {
            Values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string fieldName]
        {
            get => Values[fieldName];
            set => Values[fieldName] = value;
        }

        public int Count => Values.Count;

        public bool Remove(string fieldName) => Values.Remove(fieldName);
    }

    public class ObnevioRepositoryException : Exception
    {
        public ObnevioRepositoryException(int errorCode, string message) : base($"[{errorCode}] {message}")
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class InnerExtraException : Exception
    {
        internal InnerExtraException(string propName, int errorCode) : base($"[{errorCode}] field \"{propName}\"")
        {
            PropName = propName;
            ErrorCode = errorCode;
        }

        public string PropName { get; }
        public int ErrorCode { get; }
    }

    public class MultiStatusException : ObnevioRepositoryException
    {
        private readonly List<InnerExtraException> m_errors;

        internal MultiStatusException(List<InnerExtraException> errors) : base(RepositoryServer.MultiStatus, "One or more field values were rejected.")
        {
            m_errors = errors;
        }

        public int ExtraErrorCount => m_errors.Count;

        public InnerExtraException GetExtraError(int index) => m_errors[index];
    }
}
