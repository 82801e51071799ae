/* Placeholder for a third-party source of the il2cpp runtime. */
