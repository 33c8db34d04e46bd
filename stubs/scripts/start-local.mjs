// Stand-in for the workbench's own start script, which is not in this source: it says which
// start it was asked for and exits 0, with no server and no browser.
console.log(process.argv.includes("--open") ? "workbench opened" : "workbench backend started");
