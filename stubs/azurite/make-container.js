// Stand-in step for Azure Blob Storage: makes the container finwork, which the service expects to
// exist, on the Azurite emulator that UseDevelopmentStorage=true reaches.
const { BlobServiceClient } = require("@azure/storage-blob");

BlobServiceClient.fromConnectionString("UseDevelopmentStorage=true")
  .getContainerClient("finwork")
  .createIfNotExists()
  .then(() => console.log("container finwork ready"))
  .catch((error) => { console.error(error.message); process.exit(1); });
