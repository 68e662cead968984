// The example client script: the server's resources carry it to every joining client, whose scripts
// runtime runs it (003_client/runtime). Once joined it asks the server's example script for a car with
// the /veh command, and it logs the chat lines that come back.
mp.on('me', ({ id }) => {
  console.log(`joined as player ${id}`);
  mp.send({ t: 'chatSend', command: true, text: 'veh' });
});

mp.on('chat', ({ text }) => console.log(`chat: ${text}`));
