// Placeholder for a source of the il2cpp runtime.
