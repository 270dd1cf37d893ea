/*
 * Tracks a nesting depth. Each AllowScope call raises it and returns a handle whose Dispose lowers
 * it, so IsAllowed stays true until every open scope is disposed. A using block disposes the
 * handle even when an exception is thrown.
 */
using System;

namespace Wudao
{
    /// <summary>
    /// 生成守卫 — 使用 IDisposable 确保生成权限的设置和恢复是对称的。
    /// 即使生成过程中抛出异常，白名单标志也会被正确恢复。
    /// </summary>
    public static class SpawnGuard
    {
        private static int _depth;

        public static bool IsAllowed => _depth > 0;

        public static IDisposable AllowScope()
        {
            _depth++;
            return new ScopeDisposable(() => _depth--);
        }

        private struct ScopeDisposable : IDisposable
        {
            private readonly Action _onDispose;
            public ScopeDisposable(Action onDispose) => _onDispose = onDispose;
            public void Dispose() => _onDispose?.Invoke();
        }
    }
}
