// Stand-in for the workspace backend, which the Windows ZIP carries in app/: it reports ready,
// answers each JSON line it reads with a "received" message, and exits when its input ends.
const readline = require("readline");

console.log(JSON.stringify({ type: "init", requestType: "ready" }));
readline.createInterface({ input: process.stdin }).on("line", (line) => {
  console.log(JSON.stringify({ type: "received", request: JSON.parse(line) }));
});
