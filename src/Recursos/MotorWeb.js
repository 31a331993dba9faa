// Page side of MotorEnvioWeb (resource MULTIENVIOS.MotorWeb.js). It is sent before every call, so it
// only (re)defines window.__mwsp inside a function: no top-level let, const or class.
(function () {
  function all(selector, root) { return Array.prototype.slice.call((root || document).querySelectorAll(selector)); }
  function visible(e) { return !!e && e.getClientRects().length > 0; }
  function editor() { return all('footer [role=textbox][contenteditable]').filter(visible)[0] || null; }
  function caption(d) { return d ? d.querySelector('[role=textbox][contenteditable]') : null; }
  // The attachment preview: a dialog with a caption box and a send button (a notice dialog is not one).
  function preview() { return all('[role=dialog]').filter(function (d) { return caption(d) && d.querySelector('[aria-label^=Enviar]'); })[0] || null; }
  function text(e) { return e ? e.innerText : ''; }
  function press(e) { if (!e) return false; e.click(); return true; }
  // Focus with the caret at the end, where Input.insertText types.
  function place(e) {
    if (!e) return false;
    e.focus();
    var range = document.createRange(), selection = window.getSelection();
    range.selectNodeContents(e); range.collapse(false);
    selection.removeAllRanges(); selection.addRange(range);
    return document.activeElement === e;
  }
  function buttons(file) {
    if (file) { var d = preview(); return d ? all('[aria-label^=Enviar]', d) : []; }
    return all('footer [data-icon=send], footer [aria-label=Enviar]').map(function (e) { return e.closest('button,[role=button]') || e; })
      .filter(function (e, i, list) { return list.indexOf(e) === i; });
  }
  window.__mwsp = {
    chat: function () { return !all('[role=alertdialog]').some(visible) && !!editor(); },
    draft: function () { return text(editor()); },
    attach: function () { return press(document.querySelector('[data-icon=plus-rounded]')); },
    // Marks the file input of the kind wanted (images and videos, or any document) for DOM.querySelector.
    fileInput: function (image) {
      all('#mwsp-file-input').forEach(function (e) { e.removeAttribute('id'); });
      var input = all('input[type=file]').filter(function (e) { return /image/.test(e.getAttribute('accept') || '') === image; })[0];
      if (!input) return false;
      input.id = 'mwsp-file-input';
      return true;
    },
    chooseAttachment: function (image) {
      var label = image ? 'Fotos y videos' : 'Documento';
      return press(document.querySelector('[aria-label="' + label + '"]') ||
        all('[role=menuitem],[role=button],li,button').filter(function (e) { return (e.innerText || '').trim() === label; })[0]);
    },
    uploadError: function () { var e = all('[role=alertdialog]').filter(visible)[0]; return e ? e.innerText.trim() : ''; },
    preview: function () { return !!preview(); },
    focus: function () { return place(editor()); },
    focusCaption: function () { return place(caption(preview())); },
    text: function () { return text(editor()); },
    captionText: function () { return text(caption(preview())); },
    canSend: function (file) {
      var b = buttons(file);
      return b.length === 1 && !b[0].disabled && b[0].getAttribute('aria-disabled') !== 'true';
    },
    outgoing: function () { return all('[data-id]').map(function (e) { return e.getAttribute('data-id'); }); },
    send: function (file) { var b = buttons(file); return b.length === 1 && press(b[0]); }
  };
})();
