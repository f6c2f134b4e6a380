// Placeholder for the remote's Json file.
