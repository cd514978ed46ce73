/*
 * Holds a JavaScript snippet as a raw string. Appended to a Node module, it wraps the exported
 * executeBody and cli functions with a license watch. Each call creates a fresh watcher and passes
 * its abort signal and authorize function to the wrapped function. The watcher is stopped in
 * finally, so no re-check timer outlives the call.
 */
namespace Galretor.AiComicDrama;
internal static class LicensedExecutionGuard {
 /// <summary>
 /// authorize caches success until checkAfterMs elapses, capped at 20 minutes, and shares one
 /// in-flight check among concurrent callers. It runs the program named by two environment
 /// variables with a 40-second timeout. A missing variable, process error, unparsable output, false
 /// authorized or non-positive checkAfterMs aborts the signal with AUTHORIZATION_REQUIRED, which
 /// stays aborted for the rest of that call.
 /// </summary>
 internal const string Source = """

;(() => {
  const {execFile} = require('node:child_process');
  function watch() {
    const controller = new AbortController();
    let timer, stopped = false, pending, validUntil = 0;
    function check() {
      if (controller.signal.aborted) return Promise.reject(controller.signal.reason);
      if (performance.now() < validUntil) return Promise.resolve();
      if (pending) return pending;
      pending = new Promise((resolve, reject) => {
        const fail = () => {
          const error = Object.assign(new Error('AUTHORIZATION_REQUIRED'), {code:'AUTHORIZATION_REQUIRED'});
          controller.abort(error); reject(error);
        };
        const host = process.env.GALRETOR_AUTH_HOST, client = process.env.GALRETOR_AUTH_CLIENT;
        if (!host || !client) { fail(); return; }
        execFile(host, [client, '--license-check'], {windowsHide:true, timeout:40000, maxBuffer:65536}, (error, stdout) => {
          if (error) { fail(); return; }
          try {
            const status = JSON.parse(stdout.replace(/^\uFEFF/,''));
            if (!status.authorized || !Number.isFinite(status.checkAfterMs) || status.checkAfterMs <= 0) { fail(); return; }
            const delay = Math.min(20 * 60 * 1000, status.checkAfterMs);
            validUntil = performance.now() + delay;
            clearTimeout(timer);
            if (!stopped) timer = setTimeout(tick, delay);
            resolve();
          } catch { fail(); }
        });
      }).finally(() => { pending = null; });
      return pending;
    }
    async function tick() {
      validUntil = 0;
      try { await check(); }
      catch { /* The abort signal immediately stops the active provider request. */ }
    }
    return {authorize:check, signal:controller.signal, stop:() => {stopped=true;clearTimeout(timer);}};
  }
  const execute = module.exports.executeBody, cli = module.exports.cli;
  module.exports.executeBody = async (job, deps = {}) => {
    const guard = watch();
    try { return await execute(job, {...deps, authorize:guard.authorize, signal:guard.signal}); }
    finally { guard.stop(); }
  };
  module.exports.cli = async (envelope, source) => {
    const guard = watch();
    try { return await cli(envelope, source, {authorize:guard.authorize, signal:guard.signal}); }
    finally { guard.stop(); }
  };
})();
""";
}
