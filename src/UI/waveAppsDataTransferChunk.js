// Parses and joins the adapter's connection string: key=value pairs separated by ';', a value in {} may hold delimiters.
export function parseKeyValuePairs(connectionString) {
    const pairs = {};
    let pair = '', depth = 0;

    for (const c of `${connectionString ?? ''};`) {
        if (c === ';' && depth === 0) {
            const split = pair.indexOf('=');

            if (split > 0) {
                const value = pair.slice(split + 1).trim();
                pairs[pair.slice(0, split).trim()] = value.startsWith('{') && value.endsWith('}') ? value.slice(1, -1) : value;
            }

            pair = '';
            continue;
        }

        depth += c === '{' ? 1 : c === '}' ? -1 : 0;
        pair += c;
    }

    return pairs;
}

export function joinKeyValuePairs(pairs) {
    return Object.entries(pairs).map(([key, value]) => `${key}=${/[;={}]/.test(value) ? `{${value}}` : value}`).join('; ');
}
