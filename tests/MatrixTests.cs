/*
 * Tests CMatrixSubsystem messaging, requests, component state and node configuration against the
 * matrix server and the "Tests" component that the "Matrix" collection fixture starts. Handlers
 * are called asynchronously, so results are polled with MatrixFixture.WaitFor. Tests that call
 * Stop start the subsystem again and wait for the connection, since the other tests in the
 * collection expect it running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

using braroria;
using braroria.pl;
using braroria.matrix;

namespace Tests
{
	[Collection("Matrix")]
	public class MatrixTests
	{
		[Fact]
		public void SubscribedMessagesAreDeliveredUntilUnsubscribed()
		{
			int lCount = 0;
			string lText = "";
			CMessage lType = new CStdMessage("TestMessage");
			// The returned Guid identifies this subscription and is passed to Unsubscribe later.
			Guid lID = CMatrixSubsystem.Subscribe(lType, (aMsg, aSender) =>
			{
				lText = CStdMessage.Deserialize(aMsg).Root.FindPropertyV("Text").DC.GetStringValue();
				Interlocked.Increment(ref lCount);
			});

			CStdMessage lMsg = new CStdMessage("TestMessage");
			lMsg.Root.AddPropertyValue("Text", "hello");
			Assert.True(CMatrixSubsystem.Send(lMsg));
			MatrixFixture.WaitFor(() => lCount == 1);
			Assert.Equal("hello", lText);

			lMsg.Root.AddPropertyValue("Text", "to me");
			// SendToMe delivers to this process's own subscriptions.
			Assert.True(CMatrixSubsystem.SendToMe(lMsg));
			MatrixFixture.WaitFor(() => lCount == 2);
			Assert.Equal("to me", lText);

			CMatrixSubsystem.Unsubscribe(lID, lType, false);
			CMatrixSubsystem.Send(lMsg);
			// A full second with no further delivery is taken as proof that the handler was
			// removed.
			Thread.Sleep(1000);
			Assert.Equal(2, lCount);
		}

		[Fact]
		public void AHandlerThatThrowsLeavesTheOtherHandlersAndStopUnharmed()
		{
			int lCount = 0;
			CMessage lType = new CStdMessage("Throwing");
			// Three handlers share one type: two throw and one counts, with the second subscribed
			// using ESubscriptionType.Message and true. The count reaching 1 shows the throws did
			// not block delivery.
			Guid lInline = CMatrixSubsystem.Subscribe(lType, (aMsg, aSender) => { throw new InvalidOperationException("inline"); });
			Guid lOwnThread = CMatrixSubsystem.Subscribe(lType, (aMsg, aSender) => { throw new InvalidOperationException("own thread"); },
				CMatrixSubsystem.ESubscriptionType.Message, true);
			Guid lCounting = CMatrixSubsystem.Subscribe(lType, (aMsg, aSender) => Interlocked.Increment(ref lCount));

			Assert.True(CMatrixSubsystem.SendToMe(new CStdMessage("Throwing")));
			MatrixFixture.WaitFor(() => lCount == 1);
			Thread.Sleep(500);
			// no handler is left counted as running, so Stop need not wait for one
			Stopwatch lStop = Stopwatch.StartNew();
			CMatrixSubsystem.Stop();
			// A handler still counted as running would make Stop take longer than this bound.
			Assert.True(lStop.ElapsedMilliseconds < 4000, "Stop took " + lStop.ElapsedMilliseconds + " ms");
			// Restarting and waiting leaves the component connected for later tests.
			CMatrixSubsystem.Start("Tests", "9.9");
			MatrixFixture.WaitForStart();
			foreach (Guid lID in new[] { lInline, lOwnThread, lCounting })
				CMatrixSubsystem.Unsubscribe(lID);
		}

		[Fact]
		public void RequestsReachTheRegisteredMethodOrFail()
		{
			// A registered method receives the input list, an output list to fill and an error,
			// and returns whether it succeeded.
			CMatrixSubsystem.RegisterMethod("Echo", (aIn, aOut, aError) =>
			{
				aOut.AddPropertyValue("Out", aIn.FindPropertyV("In").DC.GetStringValue() + "!");
				return true;
			});
			CMatrixSubsystem.RegisterMethod("Slow", (aIn, aOut, aError) =>
			{
				Thread.Sleep(1500);
				return true;
			});
			CPropertyList lIn = new CBranch();
			lIn.AddPropertyValue("In", "ping");
			CPropertyList lOut = null;
			CError lError = null;

			Assert.True(CMatrixSubsystem.SynchRequest("Tests", "Echo", lIn, ref lOut, ref lError));
			Assert.Equal("ping!", lOut.FindPropertyV("Out").DC.GetStringValue());
			// An empty component name also reaches Echo.
			Assert.True(CMatrixSubsystem.SynchRequest("", "Echo", lIn, ref lOut, ref lError));

			Assert.False(CMatrixSubsystem.SynchRequest("Nobody", "Echo", lIn, ref lOut, ref lError));
			Assert.Contains("Nobody", lError.ErrorMessage);
			Assert.False(CMatrixSubsystem.SynchRequest("Tests", "Unknown", lIn, ref lOut, ref lError));
			Assert.Contains("Unknown", lError.ErrorMessage);
			// The final 300 is shorter than Slow's 1500 ms sleep, so the request fails with a
			// Timeout message.
			Assert.False(CMatrixSubsystem.SynchRequest("Tests", "Slow", lIn, ref lOut, ref lError, "", 300));
			Assert.Contains("Timeout", lError.ErrorMessage);
		}

		[Fact]
		public void SystemInfoFollowsStatesAndStoppedComponents()
		{
			CPlComponentDesc lSelf = CMatrixSubsystem.GetSystemInfo().FindComponent("Tests");
			Assert.Equal((int)TComponentState.STATE_STARTED, lSelf.State);
			Assert.Equal("9.9", lSelf.Parameters.FindPropertyV("ProductVersion").DC.GetStringValue());
			Assert.Equal(Functions.ToCppString(lSelf.SessionID), lSelf.FindPropertyV("SessionID").DC.GetStringValue());

			CMatrixSubsystem.SetComponentState(TComponentState.STATE_INITIALIZED);
			Assert.Equal(TComponentState.STATE_INITIALIZED, CMatrixSubsystem.GetComponentState());
			Assert.True(CMatrixSubsystem.WaitForComponentInit("Tests", 5000));
			// With a zero wait, a component that does not exist gives false.
			Assert.False(CMatrixSubsystem.WaitForComponentInit("Nobody", 0));
			// The state is set back to started, which the other tests expect.
			CMatrixSubsystem.SetComponentState(TComponentState.STATE_STARTED);
			Assert.True(CMatrixSubsystem.WaitForComponent("Tests", TComponentState.STATE_STARTED, 5000));
		}

		[Fact]
		public void NodeConfigurationSurvivesSaveAndANewStart()
		{
			CMatrixSubsystem.SetCfgItem("Node/Item", "value 1");
			Assert.Equal("value 1", CMatrixSubsystem.GetCfgItem("Node/Item"));
			CMatrixSubsystem.ForceSaveConfig();
			// This change is made after the save, and after the restart the saved "value 1" is
			// read back instead.
			CMatrixSubsystem.SetCfgItem("Node/Item", "unsaved");

			CMatrixSubsystem.Stop();
			CMatrixSubsystem.Start("Tests", "9.9");
			Assert.Equal("value 1", CMatrixSubsystem.GetCfgItem("Node/Item"));
			Assert.Equal("", CMatrixSubsystem.GetCfgItem("Node/Missing"));
			Assert.Contains("Node/Item=value 1", File.ReadAllText(MatrixFixture.ConfigFile));
			// The config is readable before the connection returns, and this wait restores the
			// fixture's state for later tests.
			MatrixFixture.WaitForStart();
		}
	}
}
