// Keeps the hosts with Shields off: stored for sw.js (content scripts) and turned into allow rules,
// of a higher priority than every list rule (at most 3), for the network rules.
(async () => {
  try {
    const hosts = JSON.parse(decodeURIComponent(location.hash.slice(1)) || '[]')
      .filter(h => typeof h === 'string' && h.length > 0).map(h => h.toLowerCase());
    await chrome.storage.local.set({ off: hosts });
    const old = await chrome.declarativeNetRequest.getDynamicRules();
    const addRules = hosts.length === 0 ? [] : [
      { id: 1, priority: 10, action: { type: 'allow' }, condition: { initiatorDomains: hosts } },
      { id: 2, priority: 10, action: { type: 'allowAllRequests' },
        condition: { requestDomains: hosts, resourceTypes: ['main_frame', 'sub_frame'] } }
    ];
    await chrome.declarativeNetRequest.updateDynamicRules({ removeRuleIds: old.map(r => r.id), addRules });
    document.title = 'done ' + hosts.length + ' off';
  } catch (e) {
    document.title = 'error ' + (e && e.message ? e.message : e);
  }
})();
