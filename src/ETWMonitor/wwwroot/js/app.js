// Functions the app's pages call through IJSRuntime.

// Fetches url with the bearer token and saves the response as fileName (FleetTokens' installer
// download). Rejects on a network error or a non-success status, with the server's text.
window.ETDucky_DownloadBlob = async function (url, bearer, fileName) {
    const response = await fetch(url, { headers: bearer ? { Authorization: 'Bearer ' + bearer } : {} });
    if (!response.ok) {
        throw new Error((await response.text()) || (response.status + ' ' + response.statusText));
    }
    const blobUrl = URL.createObjectURL(await response.blob());
    const link = document.createElement('a');
    link.href = blobUrl;
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(blobUrl), 60000);
};
