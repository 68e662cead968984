// The client's scripts runtime. ScriptRuntime.cs runs it as `node [--permission ...] main.js <scripts folder>`
// and the two speak one JSON object a line: the core's messages ({t: init, me, player, tick, streamIn, ...})
// come in on stdin, the scripts' ({t: ready, remote, storage, log, native, chatSend, ...}) go out on stdout.
// A script (the folder's index.js) gets `mp`: mp.on(t, fn) hears the core's messages of that type,
// mp.send(message) sends one to the core, and mp.storage is what the core handed over in init
// (send it back with mp.send({t: 'storage', data: mp.storage})).
'use strict';
const fs = require('fs');
const path = require('path');
const readline = require('readline');

const scripts = process.argv[2];
const listeners = new Map();

const send = (message) => process.stdout.write(JSON.stringify(message) + '\n');
// stdout carries the protocol, so a script's console lines go out as log messages
console.log = (...a) => send({ t: 'log', level: 'info', text: a.join(' ') });
console.error = (...a) => send({ t: 'log', level: 'error', text: a.join(' ') });

const mp = globalThis.mp = {
  storage: {},
  language: 'en',
  send,
  on(t, fn) { listeners.set(t, [...(listeners.get(t) || []), fn]); },
};

function load() {
  const entry = path.join(scripts, 'index.js');
  const found = fs.existsSync(entry);
  if (found) require(entry);
  send({ t: 'ready', scripts: found ? 'index.js' : 'none' });
}

readline.createInterface({ input: process.stdin })
  .on('line', (line) => {
    const m = JSON.parse(line);
    if (m.t === 'exit') process.exit(0);
    if (m.t === 'init') {
      mp.storage = m.storage || {};
      mp.language = m.language || 'en';
      load();
    }
    for (const fn of listeners.get(m.t) || []) {
      try { fn(m); } catch (e) { console.error(`${m.t}: ${e.stack || e}`); }
    }
  })
  .on('close', () => process.exit(0));
