// The scripts' side of NodeBridge (NodeBridge.cs): a WebSocket to 127.0.0.1:$BRIDGE_PORT that carries
// binary TLVs, little-endian. Out: 0x03 call (u8 len, method, u16 len, args JSON) and 0x04 request
// (u32 id, then as 0x03). In: 0x81 event (u8 len, name, u32 len, JSON) and 0x84 reply (u32 id,
// u8 status, u16 len, payload to the frame's end; status 0 = JSON result, 1 = error text).
'use strict';
const WebSocket = require('ws');

const listeners = new Map();
const pending = new Map();
let nextId = 1;
const ws = new WebSocket(`ws://127.0.0.1:${process.env.BRIDGE_PORT || 31151}`);
const open = new Promise((resolve) => ws.once('open', resolve));

function tlv(type, id, method, args) {
  const name = Buffer.from(method, 'utf8');
  const json = Buffer.from(JSON.stringify(args || {}), 'utf8');
  const head = type === 0x04 ? 5 : 1;
  const buf = Buffer.alloc(head + 1 + name.length + 2 + json.length);
  buf[0] = type;
  if (type === 0x04) buf.writeUInt32LE(id, 1);
  buf[head] = name.length;
  name.copy(buf, head + 1);
  buf.writeUInt16LE(json.length, head + 1 + name.length);
  json.copy(buf, head + 3 + name.length);
  open.then(() => ws.send(buf));
}

ws.on('message', (data) => {
  for (let o = 0; o < data.length;) {
    const type = data[o++];
    if (type === 0x81) {
      const n = data[o++];
      const name = data.toString('utf8', o, o + n); o += n;
      const len = data.readUInt32LE(o); o += 4;
      const payload = JSON.parse(data.toString('utf8', o, o + len)); o += len;
      for (const fn of listeners.get(name) || []) {
        Promise.resolve().then(() => fn(payload)).catch((e) => console.error(`[bridge] ${name}:`, e));
      }
    } else if (type === 0x84) {
      const id = data.readUInt32LE(o); o += 4;
      const status = data[o++];
      o += 2; // the u16 length wraps past 64 KiB: a reply's payload is the rest of its frame
      const text = data.toString('utf8', o); o = data.length;
      const p = pending.get(id);
      pending.delete(id);
      if (p) status === 0 ? p.resolve(JSON.parse(text)) : p.reject(new Error(text));
    } else {
      return console.error(`[bridge] unknown TLV 0x${type.toString(16)}`);
    }
  }
});
ws.on('error', (e) => console.error('[bridge]', e.message));
ws.on('close', () => process.exit(0));

module.exports = {
  /** Listens to a server event, e.g. playerJoin, playerChat, playerCommand. */
  on(name, fn) { listeners.set(name, [...(listeners.get(name) || []), fn]); },
  /** Calls a handler with no reply (0x03). */
  call(method, args) { tlv(0x03, 0, method, args); },
  /** Calls a handler and resolves with its result (0x04 -> 0x84). */
  request(method, args) {
    const id = nextId++;
    return new Promise((resolve, reject) => { pending.set(id, { resolve, reject }); tlv(0x04, id, method, args); });
  },
};
