.PHONY: test

test:
	dotnet test F_WRITER.sln
