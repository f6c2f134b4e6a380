// Placeholder for the remote's GameBox file.
