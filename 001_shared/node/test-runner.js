// Runs the script that the server's --script FILE hands over in TEST_SCRIPT_B64, with the bridge at
// hand as `mp` (and `require`); the script may use await at its top level.
'use strict';
const mp = require('./bridge');

const source = Buffer.from(process.env.TEST_SCRIPT_B64 || '', 'base64').toString('utf8');
const AsyncFunction = (async () => {}).constructor;
new AsyncFunction('mp', 'require', source)(mp, require).catch((e) => {
  console.error('[test-runner]', e);
  process.exit(1);
});
