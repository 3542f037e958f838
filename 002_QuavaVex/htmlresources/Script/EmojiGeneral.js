// Converts the emoji characters in the text between tags of the mail markup, leaving tags and attributes untouched.
function convertEmojis(html) {
    return html.replace(/(^|>)([^<]+)/g, function (all, close, text) {
        return close + emojione.toImage(text);
    });
}
