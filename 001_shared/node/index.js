// The example gameplay script: greets joining players, passes chat on to everyone, and answers /veh [model] with a
// vehicle beside the player. Scripts use Z-up {x, y, z}; the handlers are in 001_shared/MeldeDor.Server/Bridge.
'use strict';
const mp = require('./bridge');

mp.on('playerJoin', ({ playerId, name, login }) => {
  name = name || login || `player ${playerId}`; // a lobby login names the player until a script does
  console.log(`[script] ${name} (${playerId}) joined`);
  mp.call('player.outputChatBox', { id: playerId, message: `Welcome, ${name}! Type /veh [model] for a car.` });
});

// A client script's remote event: `ping` is answered with the client event `pong` and the same args.
mp.on('clientEvent', ({ playerId, eventName, args }) => {
  console.log(`[script] ${playerId} sent ${eventName} ${args}`);
  if (eventName === 'ping') mp.call('player.call', { id: playerId, event: 'pong', args: JSON.parse(args) });
});

// Chat is the scripts' to pass on: every player gets the line.
mp.on('playerChat', async ({ playerId, message }) => {
  console.log(`[script] ${playerId} says: ${message}`);
  const ids = (await mp.request('mp.players.toArray', {})).map((p) => p.playerId);
  mp.call('players.chat', { ids, message: `player ${playerId}: ${message}` });
});

mp.on('playerCommand', async ({ playerId, command, args }) => {
  if (command !== 'veh') return;
  const pos = await mp.request('player.getPosition', { id: playerId });
  if (!pos) return;
  const vehicle = await mp.request('vehicles.new', { model: args || 'adder', x: pos.x + 3, y: pos.y, z: pos.z });
  console.log(`[script] vehicle ${vehicle.id} (${vehicle.model}) for ${playerId}`);
  mp.call('player.outputChatBox', { id: playerId, message: `Your ${vehicle.model} is here (vehicle ${vehicle.id}).` });
});

console.log('[script] example script loaded');
