// A placeholder for the game's script.
document.addEventListener("DOMContentLoaded", function () { document.title = "Castle Battle"; });
