# Stands in for Office's ospp.vbs, run by the stand-in cscript: "/sethst:HOST" keeps HOST in a file
# beside this script; "/act" stands for the KMS licence server's answer and always refuses.
import os
import sys

store = os.path.join(os.path.dirname(os.path.abspath(__file__)), "ospp.kms")
args = sys.argv[1:]
if len(args) == 1 and args[0].startswith("/sethst:"):
    with open(store, "w") as f:
        f.write(args[0][len("/sethst:"):])
    print("Successfully applied setting.")
elif args == ["/act"]:
    host = open(store).read() if os.path.exists(store) else ""
    print("ERROR CODE: 0xC004F074")
    print(f"ERROR DESCRIPTION: No Key Management Service could be contacted at {host}; the product is not activated.")
else:
    print("ERROR: unknown option.")
    sys.exit(1)
