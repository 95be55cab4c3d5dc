// Stand-in for the P4.Net client library (namespace P4API): only the members that
// IntegrationReporter calls. Each command is carried out by Server.cs on a depot file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace P4API
{
    /// <summary>
    /// A connection to the depot named by P4PORT, as user P4USER in workspace P4CLIENT.
    /// </summary>
    public class P4Connection
    {
        public String Port { get; set; } = Environment.GetEnvironmentVariable("P4PORT");
        public String User { get; set; } = Environment.GetEnvironmentVariable("P4USER");
        public String Client { get; set; } = Environment.GetEnvironmentVariable("P4CLIENT");

        public void Connect()
        {
            Server.Load(Port);
        }

        public P4RecordSet Run(String command, params String[] args)
        {
            return new Server(this).Run(command, args);
        }

        public P4PendingChangelist CreatePendingChangelist(String description)
        {
            return new P4PendingChangelist(this, new Server(this).CreateChange(description));
        }
    }

    /// <summary>
    /// The tagged records and the messages of a command.
    /// </summary>
    public class P4RecordSet : IEnumerable<P4Record>
    {
        internal List<P4Record> RecordList = new List<P4Record>();
        internal List<String> MessageList = new List<String>();
        internal List<String> WarningList = new List<String>();

        public P4Record[] Records { get { return RecordList.ToArray(); } }
        public String[] Messages { get { return MessageList.ToArray(); } }
        public String[] Warnings { get { return WarningList.ToArray(); } }
        public String[] Errors { get { return new String[0]; } }

        public bool HasErrors() { return Errors.Length > 0; }
        public bool HasWarnings() { return Warnings.Length > 0; }

        public IEnumerator<P4Record> GetEnumerator() { return RecordList.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// One tagged record: Fields[name] is null for a field that the record lacks.
    /// </summary>
    public class P4Record
    {
        public StringDictionary Fields = new StringDictionary();
        public Dictionary<String, String[]> ArrayFields = new Dictionary<String, String[]>();
    }

    /// <summary>
    /// The untagged result of a submit.
    /// </summary>
    public class P4UnParsedRecordSet
    {
        public String[] Errors;
    }

    /// <summary>
    /// A pending changelist of the connection's workspace.
    /// </summary>
    public class P4PendingChangelist
    {
        private P4Connection m_Connection;

        public Int32 Number { get; private set; }

        internal P4PendingChangelist(P4Connection connection, Int32 number)
        {
            m_Connection = connection;
            Number = number;
        }

        public P4UnParsedRecordSet Submit()
        {
            return new P4UnParsedRecordSet { Errors = new Server(m_Connection).Submit(Number) };
        }

        public void Revert()
        {
            new Server(m_Connection).Revert(Number);
        }

        public void Delete()
        {
            new Server(m_Connection).Delete(Number);
        }
    }
}

namespace P4API.Exceptions
{
    public class RunException : Exception
    {
        public RunException(String message) : base(message) { }
    }

    public class RunUnParsedException : Exception
    {
        public RunUnParsedException(String message) : base(message) { }
    }
}
