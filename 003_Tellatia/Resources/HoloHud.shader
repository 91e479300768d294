// The pilot HUD's shader (PilotHud draws the HUD's texture on a quad with it); a placeholder: nothing is drawn here.
