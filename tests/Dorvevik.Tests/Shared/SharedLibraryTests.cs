/*
 * Checks the shared library on its own: one test sends a Model from MessageHandler to
 * MessageClient over loopback and back again, and the rest call the plain helpers directly. Those
 * helpers are text compression, Ascii85, ParameterList's typed comparisons and casts, Model
 * copying, name-based ids and the Linear number form. The channel test puts a queue behind each
 * end's callback and waits on it with a timeout. It stops the client inside the handler's using
 * block, so the disconnect is seen before the handler is disposed. The other tests share no state.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Dorvevik.Shared;
using Dorvevik.SharedBackend;
using Xunit;

namespace Dorvevik.Tests.Shared
{
    public class ChannelTests
    {
        [Fact]
        public void ModelCrossesTheLoopbackChannelBothWays()
        {
            // A random port from 47400 to 47899 lowers the chance of a clash with a port still
            // bound by an earlier run.
            int port = 47400 + new Random().Next(500);
            var fromUi = new BlockingCollection<Model>();
            var toUi = new BlockingCollection<Model>();
            // Each end hands every Model it receives to a blocking queue, the handler to fromUi
            // and the client to toUi, so the test can wait on them with a timeout.
            using (var handler = new MessageHandler(fromUi.Add, port))
            {
                var client = new MessageClient(toUi.Add, port);
                // IsConnected is a static flag on MessageHandler, not on this instance, and
                // nothing is sent until it is set.
                Assert.True(SpinWait.SpinUntil(() => MessageHandler.IsConnected, 5000));
                // The parameters cover an int, a byte, a double array, a string array holding a
                // '|' and a null, and a Guid, so each stored type must survive the trip.
                var fan = new Model
                {
                    Udid = Guid.NewGuid(), Parent = Guid.NewGuid(), Name = "Fan 1", Type = ModelType.Device, Value = 1234.5,
                    Parameter = new ParameterList { { "Mode", 2 }, { "NodeID", (byte)0x37 }, { "CurveRpm", new[] { 1.0, 2.5 } },
                                                    { "Names", new[] { "a|b", null } }, { "Controller", Guid.Empty } }
                };
                handler.Update(fan);
                Model received;
                Assert.True(toUi.TryTake(out received, 5000));
                // Each value is compared with ParameterList's == operator, and the key is the
                // message, so a failure names the parameter.
                foreach (var p in fan.Parameter) Assert.True(p.Value == received.Parameter[p.Key], p.Key);
                Assert.Equal(fan, received);
                // The received model is equal to the sent one but is a separate instance built
                // from the message.
                Assert.NotSame(fan, received);
                Assert.True(received.Parameter["NodeID"] == 0x37);
                // '|' is the separator that ParameterList's ToString uses for arrays, yet it must
                // come back inside the item, and the null entry must stay null.
                Assert.Equal(new[] { "a|b", null }, (string[])received.Parameter["Names"]);

                // On the return leg the client sends an edited model, and the handler's callback
                // must see the edit.
                received.Parameter["Mode"] = 5;
                client.Update(received);
                Model back;
                Assert.True(fromUi.TryTake(out back, 5000));
                Assert.Equal(5, (int)back.Parameter["Mode"]);
                client.Stop();
                Assert.True(SpinWait.SpinUntil(() => !MessageHandler.IsConnected, 5000));
            }
        }
    }

    public class LibraryRuleTests
    {
        [Fact]
        public void ProfileTextSurvivesCompression()
        {
            // The en dash and the CJK character test non-ASCII text, and 300 repeated characters
            // give the compressor something to shrink.
            string profile = "<Profile name=\"Quiet – 静\">" + new string('x', 300) + "</Profile>";
            string packed = Compression.Compress(profile);
            Assert.Equal(profile, Compression.Decompress(packed));
            // The packed text must not contain the '<~' marker.
            Assert.DoesNotContain("<~", packed);
        }

        [Fact]
        public void Ascii85FollowsTheStandardForm()
        {
            var ascii85 = new Dorvevik.Backend.Ascii85();
            Assert.Equal("87cURD]i,\"Ebo7", ascii85.Encode(System.Text.Encoding.ASCII.GetBytes("Hello World")));
            // Four zero bytes collapse to 'z', and the fifth byte, a partial group of one, encodes
            // as two '!' characters.
            Assert.Equal("z!!", ascii85.Encode(new byte[5]));
            // Decode must skip the leading space and the trailing newline.
            Assert.Equal(new byte[] { 1, 2, 3 }, ascii85.Decode(" " + ascii85.Encode(new byte[] { 1, 2, 3 }) + "\n"));
        }

        [Fact]
        public void ParametersCompareAndCastAcrossStoredTypes()
        {
            var list = new ParameterList { { "NodeID", (byte)0x38 }, { "Channel", 3u }, { "Mode", 0 }, { "Pwm", 40.7 },
                                           { "Main", "Main" }, { "Id", Guid.Empty }, { "Curve", new[] { 1.0, 2.0 } }, { "On", true } };
            // An int compares against a stored byte, and a string compared with 0 gives false
            // rather than throwing.
            Assert.True(list["NodeID"] == 0x38);
            Assert.True(list["Mode"] == 0);
            Assert.False(list["Main"] == 0);
            Assert.True(list["Main"] == "Main");
            Assert.True(list["On"] == true);
            Assert.Equal(3, (int)list["Channel"]);
            // The cast truncates, so 40.7 gives 40, and the byte 0x38 casts to the short 56.
            Assert.Equal(40, (int)list["Pwm"]);
            Assert.Equal((short)56, (short)list["NodeID"]);
            Assert.Equal(Guid.Empty, (Guid)list["Id"]);
            // The uint 3 casts to an enum by its number, here Wednesday.
            Assert.Equal(DayOfWeek.Wednesday, (DayOfWeek)list["Channel"]);
            // Arrays compare element by element, not by reference.
            Assert.True(list["Curve"] == new[] { 1.0, 2.0 });
            Assert.True(list["Curve"] != new[] { 1.0, 3.0 });
            Assert.Equal("1|2", list["Curve"].ToString());
            // A fan panel stores its own curve array and edits it in place later: that edit must stay a change.
            double[] curve = { 1.0, 2.0 };
            list["Curve"] = (TextObject)curve;
            curve[1] = 3.0;
            // After the in-place edit the stored value must differ from the array, so the list
            // cannot still be holding that same array.
            Assert.True(list["Curve"] != curve);
            Assert.Null(list["Missing"]);
            // A missing key reads as null, and null casts to a null array.
            Assert.Null((double[])list["Missing"]);
        }

        [Fact]
        public void CopyMergesParametersAndIsSafeOnItself()
        {
            var live = new Model { Udid = Guid.NewGuid(), Value = 20.0, Parameter = new ParameterList { { "Mode", 1 }, { "Pwm", 30.0 } } };
            // Copying a model onto itself must leave its parameters intact.
            live.Copy(live);
            var copy = new Model(live);
            // The copy constructor gives an equal model with its own parameter list: editing the
            // copy's Pwm leaves live at 30.
            Assert.True(copy == live);
            copy.Parameter["Pwm"] = 50.0;
            Assert.True(copy != live);
            Assert.Equal(30.0, (double)live.Parameter["Pwm"]);

            // Copy merges: keys found only in the target, such as Mode, stay, keys in the source
            // overwrite, and the source's Udid is not taken.
            live.Copy(new Model { Udid = Guid.NewGuid(), Value = 21.0, Parameter = new ParameterList { { "Pwm", 60.0 } } });
            Assert.Equal(1, (int)live.Parameter["Mode"]);
            Assert.Equal(60.0, (double)live.Parameter["Pwm"]);
            Assert.Equal(copy.Udid, live.Udid);
            // The hash codes still match although Value and Pwm now differ, so the hash does not
            // depend on them.
            Assert.Equal(live.GetHashCode(), copy.GetHashCode());
        }

        [Fact]
        public void IdsAreDeterministicPerName()
        {
            var ns = new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8");
            // A fixed namespace and name must always give the same id, and this pins one known
            // result.
            Assert.Equal(new Guid("886313e1-3b8a-5372-9b90-0c9aee199e5d"), RandomGuid.NewGuid(ns, "python.org"));
            // A null name gives the same id as an empty one.
            Assert.Equal(RandomGuid.NewGuid(ns, (string)null), RandomGuid.NewGuid(ns, ""));
            Assert.NotEqual(RandomGuid.NewGuid(ns, "a"), RandomGuid.NewGuid(ns, "b"));
        }

        [Fact]
        public void LinearNumbersRoundTrip()
        {
            // These two bytes must read as -0.25 to six decimal places.
            Assert.Equal(-0.25, Linear.ToFloat(new byte[] { 0xFF, 0xF7 }, 0) * 1, 6);
            byte[] limit = Linear.FromFloat(31.5, 4);
            // The value written by FromFloat must read back exactly.
            Assert.Equal(31.5, Linear.ToFloat(limit, 0));
        }
    }
}
