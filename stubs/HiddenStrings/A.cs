// Stand-in for the obfuscator's hidden-string table that SourceDatabaseReader.Timelines.cs and .Servers.cs read
// their SQL and profiler names from. The table can't be had and is not decoded: every lookup throws,
// naming the hidden string's number, so those readers compile but cannot run.
using System;

public static class A
{
    public static class c2f8b0d4a4c998183db5285d993e37005
    {
        public static string c204b18601a940f2d76b296da36b1f13e(int number) =>
            throw new NotSupportedException($"Hidden string {number} is not available: the obfuscated string table can't be had.");
    }
}
