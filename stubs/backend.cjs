// Stand-in for the recording service (node running backend.cjs), which captures the screen and audio
// on Windows. It captures nothing, but speaks the service's protocol with the panel: one JSON object
// a line on stdin and stdout. What it receives is logged to stderr, which the panel appends to
// native.log.
const fs = require("fs"), os = require("os"), path = require("path"), readline = require("readline");

// The panel's data folder: Environment.SpecialFolder.ApplicationData, "Hydro Clips".
const data = path.join(process.env.APPDATA || process.env.XDG_CONFIG_HOME || path.join(os.homedir(), ".config"), "Hydro Clips");
const defaults = { toggleOverlay: "Alt+B", saveReplay: "Alt+F10", toggleRecord: "Alt+F9", takeScreenshot: "Alt+F1" };
const waiting = new Map();
let recording = false, nextId = 0;

const send = (message, then) => process.stdout.write(JSON.stringify(message) + "\n", then);

// Asks the panel for one of its native calls and resolves with its result.
function native(name, args) {
  const id = "svc_" + ++nextId;
  send({ id, native: name, args });
  return new Promise((resolve, reject) => waiting.set(id, { resolve, reject }));
}

function capture(channel) {
  if (channel === "capture:toggle-record") recording = !recording;
  const message = { "capture:replay": "Replay saved", "capture:toggle-record": recording ? "Recording started" : "Recording stopped", "recorder:capture-screenshot-direct": "Screenshot taken" }[channel];
  send({ event: channel, recording });
  native("toast", [{ title: "HydroClips", message, type: "info" }]).catch(error => console.error("toast: " + error.message));
  return { recording };
}

async function handle(channel, args) {
  if (channel === "config:get-all") {
    const file = path.join(data, "config.json");
    const config = fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, "utf8")) : {};
    return { hotkeys: { ...defaults, ...config.hotkeys } };
  }
  if (["capture:replay", "capture:toggle-record", "recorder:capture-screenshot-direct"].includes(channel)) return capture(channel);
  if (channel.startsWith("native:")) return native(channel.slice(7), args);
  throw new Error("Unknown channel: " + channel);
}

readline.createInterface({ input: process.stdin }).on("line", async line => {
  console.error("received " + line);
  let message;
  try { message = JSON.parse(line); } catch (error) { return console.error(error.message); }
  if (!("channel" in message)) {
    // A reply from the panel to one of this service's native calls.
    const call = waiting.get(message.id);
    waiting.delete(message.id);
    if (call) "error" in message ? call.reject(new Error(message.error)) : call.resolve(message.result);
    return;
  }
  const { id, channel, args } = message;
  if (channel === "app:shutdown") return send({ id, result: null }, () => process.exit(0));
  try { send({ id, result: (await handle(channel, args)) ?? null }); }
  catch (error) { send({ id, error: error.message }); }
}).on("close", () => process.exit(0));
