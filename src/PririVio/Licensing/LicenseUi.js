(function () {
  var copyButton = document.getElementById("copy-processor-mac");
  var mac = document.getElementById("processor-mac");
  var copyStatus = document.getElementById("mac-copy-status");
  if (copyButton && mac && copyStatus) {
    copyButton.addEventListener("click", function () {
      var shown = function (copied) {
        copyStatus.textContent = copied ? "MAC address copied." : "Select the MAC address and copy it.";
      };
      var selectAndCopy = function () {
        mac.select();
        var copied = false;
        try { copied = document.execCommand("copy"); } catch (e) { copied = false; }
        shown(copied);
      };
      if (navigator.clipboard && window.isSecureContext) {
        navigator.clipboard.writeText(mac.value).then(function () { shown(true); }, selectAndCopy);
      } else {
        selectAndCopy();
      }
    });
  }
  var checkButton = document.getElementById("check-license");
  var checkResult = document.getElementById("check-license-result");
  if (checkButton && checkResult) {
    checkButton.addEventListener("click", function () {
      checkButton.disabled = true;
      checkResult.textContent = "Checking...";
      fetch("/api/license/check", {
        method: "POST",
        body: "",
        credentials: "same-origin",
        headers: { "X-PririVio-Check": checkButton.getAttribute("data-request-token") || "" }
      }).then(function (response) {
        return response.json();
      }).then(function (answer) {
        checkResult.textContent = answer && answer.message ? answer.message : "No answer was received.";
      }).catch(function () {
        checkResult.textContent = "The check could not be sent.";
      }).then(function () {
        checkButton.disabled = false;
      });
    });
  }
})();
