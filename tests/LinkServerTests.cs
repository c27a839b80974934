/*
 * Tests LinkServer's line protocol on its own, with a handler that records each command it
 * receives, and checks the wire format of times.
 */
using System;
using System.Collections.Generic;
using DeltaBridge;
using Xunit;

namespace DeltaBridgeTests
{
    public class LinkServerTests
    {
        [Fact]
        public void Each_line_gets_one_reply_in_order()
        {
            var calls = new List<string>();
            var port = Client.FreePort();
            // ping is answered by the server itself, which is why calls lacks it. Other lines
            // reach the handler split into the command and the rest of the line.
            var server = new LinkServer(port, (cmd, arg) =>
            {
                calls.Add(cmd);
                switch (cmd)
                {
                    case "echo": return arg;
                    case "fail": throw new Exception("outer", new Exception("first\nsecond"));
                    default: throw LinkServer.Unknown(cmd);
                }
            });
            server.Start();
            try
            {
                // A thrown error becomes err with the innermost message, its newline turned to a
                // space so the reply stays on one line.
                Assert.Equal(new[] { "ok pong", "ok a b", "err first second", "err unknown command: X" },
                    Client.Ask(port, "ping", "echo a b", "fail", "X"));
                Assert.Equal(new[] { "echo", "fail", "X" }, calls);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void Times_on_the_wire_are_whole_seconds_with_no_zone()
        {
            // ParseIso trims surrounding spaces but rejects fractions of a second and a Z suffix.
            Assert.Equal("2026-03-02T09:30:07", LinkServer.Iso(LinkServer.ParseIso(" 2026-03-02T09:30:07 ")));
            Assert.Throws<FormatException>(() => LinkServer.ParseIso("2026-03-02T09:30:07.5"));
            Assert.Throws<FormatException>(() => LinkServer.ParseIso("2026-03-02T09:30:07Z"));
        }
    }
}
