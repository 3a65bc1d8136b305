/*
 * Tests of the support rules the jobs rest on: how SOLNOTECHttp sorts answers from a loopback
 * server, the polling back-off and timing, and the queue's order and stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;
using UnitsStandIn = Daikin.StandIn.StandIn;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        // Answers /…/status/CODE with CODE; the body tells what the request carried.
        private static HttpListener serve(out string url)
        {
            HttpListener listener = new HttpListener();
            url = "http://127.0.0.1:" + UnitsStandIn.FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // A background thread answers requests until the listener stops; disposing the
            // listener makes GetContext throw, and the thread then returns.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string text = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Request.Headers["Authorization"] + " " + body;
                    // The status code is the last path segment, so "/v1/status/404" answers 404.
                    context.Response.StatusCode = int.Parse(context.Request.Url.Segments.Last());
                    context.Response.AddHeader("x-seen", "yes");
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void Http_SortsAnswersAndResolvesPaths()
        {
            using (HttpListener listener = serve(out string url))
            using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
            {
                // The base has no trailing slash, so "v1/status/200" replaces its last segment and
                // resolves to "/v1/status/200".
                http.Link(url + "v1", 5, "application/json");
                http.AddBearerAuthentication("old");
                // A second bearer token replaces the first, so only "new" is sent.
                http.AddBearerAuthentication("new");
                Assert.Equal("GET /v1/status/200 Bearer new ", http.getString("v1/status/200", 1));
                Assert.True(http.Answered && http.Succeeded);
                Assert.Equal(HttpOutcome.Ok, http.Outcome);
                Assert.Equal("yes", http.Response.Headers.GetValues("x-seen").Single());

                // form encodes a space as "%20", a null value as empty, and "&" and "=" in names
                // and values as "%26" and "%3D".
                Assert.Equal("POST /v1/status/201 Bearer new a=1%202&b=&c%26=x%3D", http.postString("v1/status/201", SOLNOTECHttp.form("a", "1 2", "b", null, "c&", "x="), null, "application/x-www-form-urlencoded"));
                Assert.Equal("PATCH /v1/status/202 Bearer new {}", http.sendString("PATCH", "v1/status/202", "{}", null, "application/json"));

                // An answer with an error status still counts as answered but not succeeded. 401
                // and 403 give Refused, 429 and 503 give Later, and 404 gives Failed.
                foreach ((int status, HttpOutcome outcome) in new[] { (401, HttpOutcome.Refused), (403, HttpOutcome.Refused), (429, HttpOutcome.Later), (503, HttpOutcome.Later), (404, HttpOutcome.Failed) })
                {
                    http.getString("v1/status/" + status, 3);
                    Assert.True(http.Answered);
                    Assert.False(http.Succeeded);
                    Assert.Equal(status, http.Status);
                    Assert.Equal(outcome, http.Outcome);
                }
            }
            using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
            {
                // Nothing listens on this free port, so the request gets no answer: an empty
                // string, status 0, NoAnswer, and a reason text.
                http.Link("http://127.0.0.1:" + UnitsStandIn.FreePort() + "/", 5, "Daikin/V1");
                Assert.Equal(string.Empty, http.getString("aircon/x", 2));
                Assert.False(http.Answered);
                Assert.Equal(0, http.Status);
                Assert.Equal(HttpOutcome.NoAnswer, http.Outcome);
                Assert.NotEmpty(http.NoAnswerReason);
            }
        }

        [Fact]
        public void Polling_BacksOffAndTimesOut()
        {
            using (SOLNOTECPolling polling = new SOLNOTECPolling { minimum = 2, backoffMaximum = 10 })
            {
                // Start(1) is raised to the minimum of 2.
                polling.Start(1);
                Assert.Equal(2, polling.Interval);
                List<double> waits = new List<double>();
                // Each failure doubles the interval up to backoffMaximum: 2, 4, 8, 16 → 10, 10. A
                // success returns it to the minimum.
                for (int i = 0; i < 4; i++) { polling.Failed(); waits.Add(polling.Interval); }
                Assert.Equal(new double[] { 4, 8, 10, 10 }, waits);
                polling.Succeeded();
                Assert.Equal(2, polling.Interval);
            }
            int calls = 0;
            using (SOLNOTECPolling polling = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref calls) })
            {
                // With a 0.05 s interval, onTimedout fires again and again.
                polling.Start(0.05);
                Assert.True(TestHost.until(() => calls >= 3, 5));
                polling.Start(3600);
                int before = calls;
                // After Start(3600) the next timeout is an hour away, so the single extra call can
                // only come from PollNow.
                polling.PollNow();
                Assert.True(TestHost.until(() => calls == before + 1, 5));
            }
        }

        [Fact]
        public void Queue_KeepsOrderAndDrainsOnStop()
        {
            List<int> seen = new List<int>();
            List<Exception> errors = new List<Exception>();
            ManualResetEventSlim go = new ManualResetEventSlim();
            PCQueue<int> queue = new PCQueue<int>("test", ThreadPriority.Normal, 100);
            queue.onException = (context, e) => errors.Add(e);
            // go.Wait holds the consumer, so all 20 items are queued before any is handled. Item 5
            // throws, which is reported through onException, and the consumer then goes on to item
            // 6.
            queue.onDequeued = item =>
            {
                go.Wait();
                seen.Add(item);
                if (item == 5) throw new InvalidOperationException();
            };
            for (int i = 1; i <= 20; i++) queue.Enqueue(i);
            go.Set();
            // Stop(true) returns only after the queue has drained, so all 20 items have been seen
            // in order.
            queue.Stop(true);
            Assert.Equal(Enumerable.Range(1, 20), seen);
            Assert.Single(errors);
            // After Stop, TryEnqueue returns false, and Enqueue neither throws nor delivers the
            // item.
            Assert.False(queue.TryEnqueue(21));
            queue.Enqueue(22);
            Assert.Equal(20, seen.Count);
        }
    }
}
