// Placeholder for the remote's LoginService file.
