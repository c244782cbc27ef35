/*
 * Runs a Nvr on a loopback port and a DataManInterop client whose event and response callbacks are
 * turned into text lines by Host.Program.Describe and gathered in one list. Tests call Login to
 * connect a server group, send requests, and then use Wait to consume matching lines in order.
 * Quiet asserts that a kind of line stops coming. Dispose disconnects both groups and disposes the
 * Nvr. The assembly attribute makes tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NvrStandIn;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataManInterop.Tests
{
    /// <summary>The stand-in on a free loopback port and DataManInterop with the host example's callbacks.</summary>
    public sealed class Harness : IDisposable
    {
        public const string USER = "admin";
        public const string PASSWORD = "4321";

        /// <summary>
        /// Tests expect the 540 given here back as tz=540 in responses and as the timezone of
        /// queued frames.
        /// </summary>
        public Nvr Nvr = new Nvr(0, USER, PASSWORD, 540);
        public readonly DataManInterop Interop = new DataManInterop();
        /// <summary>
        /// Every callback line is kept for the life of the harness; this list is also the lock and
        /// the monitor that Wait sleeps on.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the first line not yet consumed; Wait moves it past each match and Quiet moves
        /// it to the end, so a line is matched at most once.
        /// </summary>
        private int _from;

        public Harness()
        {
            // Both callbacks go through Add, which takes the lock, so adding lines never overlaps
            // with the searches in Wait.
            Interop.Event += p => Add(Host.Program.Describe(p, false));
            Interop.Response += p => Add(Host.Program.Describe(p, true));
        }

        private void Add(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
                // Wakes a blocked Wait at once instead of leaving it until its 100 ms poll.
                Monitor.PulseAll(_lines);
            }
        }

        /// <summary>Waits for the next callback, after the last one waited for, that contains the text.</summary>
        public string Wait(string text, int timeout = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (_lines)
            {
                while (true)
                {
                    // The search starts at _from, so earlier matches and the lines before them are
                    // skipped; waiting twice for the same text needs two distinct lines.
                    int i = _lines.FindIndex(_from, line => line.Contains(text));
                    if (i >= 0)
                    {
                        _from = i + 1;
                        return _lines[i];
                    }
                    // On timeout the message shows up to 20 unconsumed lines, to show what did
                    // arrive.
                    if (watch.ElapsedMilliseconds > timeout) throw new XunitException("no callback with '" + text + "' in:\n" + string.Join("\n", _lines.Skip(_from).Take(20)));
                    // Releases the lock while waiting and wakes on Add or after 100 ms, so the
                    // timeout is rechecked.
                    Monitor.Wait(_lines, 100);
                }
            }
        }

        /// <summary>Asserts that no callback containing the text comes within the time, once those under way have arrived.</summary>
        public void Quiet(string text, int milliseconds = 600)
        {
            // The first pause lets lines already under way arrive; they are then skipped by moving
            // _from to the end, and only lines from the second window are checked. Later Waits
            // also start after them.
            Thread.Sleep(300);
            lock (_lines) _from = _lines.Count;
            Thread.Sleep(milliseconds);
            lock (_lines) Assert.DoesNotContain(_lines.Skip(_from), line => line.Contains(text));
        }

        public void Login(int serverGroupID = 1, int allowReconnect = 0)
        {
            // Connects the given group with the harness credentials, passes allowReconnect as
            // given, and waits for that group's LOGGED event.
            Interop.Connect(serverGroupID, "127.0.0.1", Nvr.Port, USER, PASSWORD, 0, allowReconnect);
            Wait("event LOGGED group=" + serverGroupID);
        }

        public void LoginWithObjects()
        {
            Login();
            Interop.RequestObjectList(1, 1);
            // The disk info response is taken as the sign that the object list request has been
            // answered.
            Wait("RESPONSE_DISK_INFO");
        }

        public void Dispose()
        {
            // Both groups are disconnected, because tests log in on group 1, group 2 or both.
            Interop.Disconnect(1);
            Interop.Disconnect(2);
            Nvr.Dispose();
        }
    }
}
