using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TelriLin.Contracts.ExtProcess;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using Xunit;
using ExtProc = TelriLin.ExtProcessWrapper.ExtProcess;

namespace TelriLin.Tests
{
    public class ListRunner : IExtProcessRunner
    {
        public object RunFromExtProcess(Dictionary<string, object> inputParams) =>
            new List<long> { Process.GetCurrentProcess().Id, (long)inputParams["n"] * 2 };
    }

    public class NumberRunner : IExtProcessRunner
    {
        public object RunFromExtProcess(Dictionary<string, object> inputParams) => Process.GetCurrentProcess().Id;
    }

    public class ThrowingRunner : IExtProcessRunner
    {
        public object RunFromExtProcess(Dictionary<string, object> inputParams) =>
            throw new InvalidOperationException("runner failed");
    }

    public class SleepingRunner : IExtProcessRunner
    {
        public object RunFromExtProcess(Dictionary<string, object> inputParams)
        {
            Thread.Sleep(TimeSpan.FromSeconds(60));
            return 1;
        }
    }

    public class TalkativeRunner : IExtProcessRunner
    {
        public object RunFromExtProcess(Dictionary<string, object> inputParams)
        {
            Console.Write(new string('x', 1 << 20));
            return 1;
        }
    }

    public class NotARunner { }

    public class ExtProcessTests
    {
        private readonly ExtProc _extProcess = new ExtProc(new MspLogT<MspLogTypeExtProcess>());

        public ExtProcessTests()
        {
            // The configured timeout is a minimum for every call; the tests give their own.
            ExtProc.ExtProcessTimeout = TimeSpan.Zero;
        }

        private ExtProcessOutput<T> Run<T>(Type runnerType, int timeoutSeconds = 60) =>
            _extProcess.RunExtProc<T>(runnerType, new Dictionary<string, object> { ["n"] = 21 },
                new ExtProcessContext(CancellationToken.None) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) });

        [Fact]
        public void RunExtProc_ReturnsTheChildsResult()
        {
            var ownId = Process.GetCurrentProcess().Id;

            var list = Run<List<long>>(typeof(ListRunner));
            Assert.Equal(ExtProcessResult.Success, list.Result);
            Assert.NotEqual(ownId, list.Data[0]);
            Assert.Equal(42, list.Data[1]);

            var number = Run<int>(typeof(NumberRunner));
            Assert.Equal(ExtProcessResult.Success, number.Result);
            Assert.True(number.Data > 0 && number.Data != ownId);
        }

        [Fact]
        public void RunExtProc_ChildThatWritesMuchOutput_Finishes()
        {
            var output = Run<int>(typeof(TalkativeRunner), timeoutSeconds: 30);
            Assert.Equal(ExtProcessResult.Success, output.Result);
            Assert.Equal(1, output.Data);
        }

        [Fact]
        public void RunExtProc_ReportsFailuresInTheChild()
        {
            var thrown = Run<object>(typeof(ThrowingRunner));
            Assert.Equal(ExtProcessResult.Error, thrown.Result);
            Assert.IsType<InvalidOperationException>(thrown.Exception);
            Assert.Equal("runner failed", thrown.Exception.Message);

            var notRunner = Run<object>(typeof(NotARunner));
            Assert.Equal(ExtProcessResult.Error, notRunner.Result);
            Assert.Null(notRunner.Exception);
        }

        [Fact]
        public void RunExtProc_KillsAChildThatOutlivesItsTimeout()
        {
            var watch = Stopwatch.StartNew();
            var output = Run<int>(typeof(SleepingRunner), timeoutSeconds: 3);
            Assert.Equal(ExtProcessResult.Aborted, output.Result);
            Assert.IsType<TimeoutException>(output.Exception);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }
    }
}
