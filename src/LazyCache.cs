/*
 * Holds a value made by a factory. Get recomputes it only when the current game tick minus the
 * tick of the last recompute is greater than the given duration.
 */
using System;
using Verse;

namespace Wudao
{
    /// <summary>
    /// 带 tick 级别失效的缓存容器
    /// 用于在同一个 tick 内避免对相同对象的重复查询
    /// </summary>
    public class LazyCache<T>
    {
        private T _value;
        private readonly Func<T> _factory;
        private int _validTick;
        private readonly int _cacheDurationTicks;

        public LazyCache(Func<T> factory, int cacheDurationTicks)
        {
            _value = default;
            _factory = factory;
            _validTick = int.MinValue;
            _cacheDurationTicks = cacheDurationTicks;
        }

        public T Get()
        {
            if ((long)Find.TickManager.TicksGame - _validTick > _cacheDurationTicks)
            {
                _value = _factory();
                _validTick = Find.TickManager.TicksGame;
            }
            return _value;
        }
    }
}
