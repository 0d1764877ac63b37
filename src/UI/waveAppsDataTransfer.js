// Configuration screen for the waveAppsDataTransfer protocol: edits the subscriber's SubstationID setting.
import { parseKeyValuePairs, joinKeyValuePairs } from './waveAppsDataTransferChunk.js';

export default function render(element, connectionString, onChange) {
    const pairs = parseKeyValuePairs(connectionString);
    const key = Object.keys(pairs).find(name => name.toLowerCase() === 'substationid') ?? 'SubstationID';
    const label = document.createElement('label');
    const input = document.createElement('input');

    label.textContent = 'Substation ID ';
    input.value = pairs[key] ?? '';
    input.addEventListener('input', () => {
        pairs[key] = input.value;
        onChange(joinKeyValuePairs(pairs));
    });

    label.append(input);
    element.replaceChildren(label);
}
