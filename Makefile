# make test: builds the native stand-ins, the three programs and the tests, then runs the tests
# under Xvfb through stubs/run.
test: build
	xvfb-run -a stubs/run tests/bin/xunit.console.exe Tests.dll -noappdomain -parallel none

build:
	$(MAKE) -C stubs
	dotnet build tests/Tests.csproj

.PHONY: test build
