/*
 * Checks two value stores: CallContexts, whose values flow into tasks started after they are set,
 * and dcmap, which keeps the first value stored under a name.
 */
using System.Threading;
using System.Threading.Tasks;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class StoreTests
    {
        [Fact]
        public async Task CallContextValuesAreReadBackInTheFlowsTheyReach()
        {
            CallContexts.SetData("plain", "a");
            Assert.Equal("a", CallContexts.GetData("plain"));
            Assert.Equal("a", await Task.Run(() => CallContexts.GetData("plain")));
            await Task.Run(() => CallContexts.SetData("plain", "b"));
            // A value set inside a task does not flow back to the code that started it.
            Assert.Equal("a", CallContexts.GetData("plain"));

            var go = new ManualResetEventSlim();
            // The event holds this read until "c" has been set, so a null result shows the value
            // is taken when the task starts, not when it reads.
            var earlier = Task.Run(() => { go.Wait(); return CallContexts.LogicalGetData("logical"); });
            CallContexts.LogicalSetData("logical", "c");
            var later = Task.Run(() => CallContexts.LogicalGetData("logical"));
            go.Set();
            Assert.Equal("c", CallContexts.LogicalGetData("logical"));
            Assert.Equal("c", await later);
            Assert.Null(await earlier);
            Assert.Null(CallContexts.LogicalGetData("never set"));
        }

        [Fact]
        public void DcmapKeepsTheFirstValueOfANameUntilDeleted()
        {
            dcmap.initialize();
            dcmap.SetData("k", "first");
            dcmap.SetData("k", "second");
            Assert.Equal("first", dcmap.GetData("k"));
            dcmap.delete();
            Assert.Null(dcmap.GetData("k"));
            dcmap.SetData("k", "third");
            // After delete, SetData stores nothing, so the name stays unset.
            Assert.Null(dcmap.GetData("k"));
        }
    }
}
