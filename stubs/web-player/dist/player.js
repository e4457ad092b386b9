// Stand-in for the web player's bundle (an OTA install replaces this file). It confirms the boot
// once, stamps rendering every 15 s and shows what the shell reports through the bridge.
(function () {
  var native = window.SolmerexNative;
  var status = document.getElementById('status');
  function show() {
    if (!native) { status.textContent = 'no native bridge on this page'; return; }
    status.textContent = JSON.stringify({
      boot: window.__SOLMEREX_BOOT || null,
      identity: native.getIdentity(),
      connection: native.getConnection()
    }, null, 2);
  }
  if (native) {
    native.markBootHealthy();
    native.noteRendered();
    setInterval(function () { native.noteRendered(); }, 15000);
  }
  show();
  setInterval(show, 5000);
})();
