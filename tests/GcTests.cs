/*
 * Exercises the garbage collector in two ways: scripts run through Yes.Run whose printed output is
 * compared with expected text, and a GarbageCollector driven directly with stub objects and a stub
 * host. The script tests cover finalizers, weak-key and weak-value tables, the memory count,
 * survival of reachable objects, incremental steps and the pause setting. The direct test adds
 * unrooted objects and calls Collect repeatedly, checking that each object's Free runs exactly
 * once.
 */
using YScript.Runtime.Memory;

namespace YScript.Tests;

public class GcTests
{
    [Fact]
    public void CollectFinalizesFreesAndClearsWeakEntries()
    {
        // Two full collections run before n is printed, and all 1000 finalizers must have run by
        // then. A single collection has to empty both the weak-key table and the weak-value table,
        // so next returns nil for each. Dropping the 10000 tables must lower the count by more
        // than 9000.
        Assert.Equal("1000\nnil\nnil\ntrue\n", Yes.Run("""
            local n = 0
            for i = 1, 1000 do setmetatable({}, {__gc = function() n = n + 1 end}) end
            collectgarbage() collectgarbage() print(n)
            local wk = setmetatable({}, {__mode = "k"}) wk[{}] = 1 collectgarbage() print(next(wk))
            local wv = setmetatable({}, {__mode = "v"}) wv[1] = {} wv.x = {} collectgarbage() print(next(wv))
            local big = {} for i = 1, 10000 do big[i] = {} end
            local before = collectgarbage("count") big = nil collectgarbage()
            print(collectgarbage("count") < before - 9000)
            """));
    }

    [Fact]
    public void ReachableObjectsSurviveAndStepsFinishCycles()
    {
        // Worked trace: f was called once, so f() prints 2. (5).x goes through the number
        // metatable's __index and gives "x" .. 5, which is "x5". The coroutine first yields #t =
        // 2, then appends, so co() gives 3. fin stays 0 because keep holds all 200 objects, and
        // keep[200].v[1] is 200. The eight "nextstep" calls must leave the collector paused.
        Assert.Equal("2\tx5\t3\t0\t200\ttrue\n", Yes.Run("""
            debug.setmetatable(0, {__index = function(n, k) return k .. n end})
            local function counter() local c = 0 return function() c = c + 1 return c end end
            local f = counter() f()
            local fin = 0
            local keep = {}
            local mt = {__gc = function() fin = fin + 1 end}
            for i = 1, 200 do keep[i] = setmetatable({v = {i}}, mt) local junk = {{}, {}} end
            local co = coroutine.wrap(function() local t = {1, 2} while true do coroutine.yield(#t) t[#t + 1] = {} end end)
            co()
            collectgarbage()
            for s = 1, 8 do collectgarbage("nextstep") end
            print(f(), (5).x, co(), fin, keep[200].v[1], collectgarbage("ispaused"))
            """));
    }

    [Fact]
    public void FinalizerRunsOnceOnResurrectedObject()
    {
        // The finalizer stores its object in keep, which makes the object reachable again. After
        // keep is cleared and two more collections run, the count must still be 1, so a
        // resurrected object's finalizer is not called a second time.
        Assert.Equal("1\n", Yes.Run("""
            local count, keep = 0
            setmetatable({}, {__gc = function(o) count = count + 1 keep = o end})
            collectgarbage() collectgarbage() keep = nil collectgarbage() collectgarbage() print(count)
            """));
    }

    [Fact]
    public void InterruptedCyclesGoOnAndKeepTheObjectChain()
    {
        // With pause 1000 the repeat loop allocates until a cycle begins, and 100 further
        // allocations must carry that cycle to its end, so "ispaused" is true. The second half
        // runs a cycle with collection stopped and restarted, runs steps, and briefly sets pause
        // 10 around two allocations. A full collection after old is cleared must then run its
        // finalizer exactly once.
        Assert.Equal("true\n1\n", Yes.Run("""
            collectgarbage("setpause", 1000) collectgarbage()
            repeat local t = {} until not collectgarbage("ispaused")
            for i = 1, 100 do local t = {} end
            print(collectgarbage("ispaused"))
            collectgarbage("setpause", 200) collectgarbage()
            local fin = 0
            local old = setmetatable({}, {__gc = function() fin = fin + 1 end})
            collectgarbage("stop") for i = 1, 1000 do local t = {} end collectgarbage("start")
            for i = 1, 8 do collectgarbage("nextstep") end
            collectgarbage("setpause", 10) local a, b = {}, {} collectgarbage("setpause", 200)
            old = nil collectgarbage() print(fin)
            """));
    }

    [Fact]
    public void GarbageMadeInALoopIsFreedAsItGoes()
    {
        // Count must stay under 1000 after 100000 short-lived tables, so collection has to happen
        // while the loop runs and not only at the end.
        Assert.Equal("true\n", Yes.Run("""
            for i = 1, 100000 do local t = {i} end
            print(collectgarbage("count") < 1000)
            """));
    }

    /// <summary>
    /// A stub that references nothing, since TraverseForMark marks nothing; Free only counts calls,
    /// so a second free of the same object shows up as 2.
    /// </summary>
    class Obj : ICollectableObject
    {
        public ICollectableObject Next { get; set; }
        public GarbageCollector GC { get; set; }
        public GcObjectMark Mark { get; set; }
        public int Freed;
        public void TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive) { }
        public void Free() => Freed++;
    }

    /// <summary>
    /// Answers false for every object it is asked about.
    /// </summary>
    class Host : IGarbageCollectorHost
    {
        public bool CallFinalizer(ICollectableObject obj) => false;
    }

    [Fact]
    public void InterruptedCleanFreesEachObjectOnce()
    {
        // None of the objects is rooted, so all of them are garbage, and the small GcPause keeps
        // cycles short.
        var gc = new GarbageCollector(new Host()) { GcPause = 10 };
        var objs = Enumerable.Range(0, 100).Select(_ => new Obj()).ToList();
        objs.ForEach(gc.AddObject);
        // At most 100 Collect calls, stopping early once every object has been freed at least
        // once; the bound keeps the test from looping forever.
        for (int i = 0; i < 100 && objs.Any(o => o.Freed == 0); i++)
            gc.Collect();
        Assert.All(objs, o => Assert.Equal(1, o.Freed));
    }
}
