/* placeholder */ int evsaTiaDemoPlaceholder;
