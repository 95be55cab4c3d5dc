using System;

namespace RSG.SourceControl.Perforce
{
    /// <summary>
    /// The Perforce connection used by the tools: the P4API connection itself.
    /// </summary>
    public class P4 : P4API.P4Connection
    {
    }
}
