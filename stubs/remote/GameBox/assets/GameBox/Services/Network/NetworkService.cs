// Placeholder for the remote's NetworkService file.
